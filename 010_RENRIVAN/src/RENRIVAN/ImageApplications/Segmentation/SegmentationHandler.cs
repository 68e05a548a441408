/*
 * Runs an image segmentation pipeline over native OpenCV C API images, split into steps marked by
 * bit flags: presmoothing, thresholding, marker mask, watershed preparation, roughness, object
 * calculation, manual edits and object filtering. GetUpdateSteps compares new settings with the
 * current mSettings and turns each difference into step bits. It then spreads those bits to every
 * later dependent step and works out how many recorded manual steps can be kept. The steps share
 * the native image buffers, the cached automatic thresholds (reset to -1 by Presmooth) and the
 * label range used by IsObjectLabel. Interactive grow/shrink or boundary operations run one at a
 * time through mInteractiveOperation, and debug texts are collected only while debugging is
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.ExceptionServices;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Segmentation
{
    public partial class SegmentationHandler : IDisposable
    {
        #region fields

        // Segmentation parameters
        private SegmentationSettings mSettings;
        /// <summary>
        /// Starts with every step bit set, so the first update runs the whole pipeline.
        /// </summary>
        private int mRequiredSteps = StepAll;

        // Segmentation result
        private int mManualStepIndex = 0;
        /// <summary>
        /// With lowest 1 and highest 0 the range is empty, so IsObjectLabel returns false for every
        /// label until the highest label is raised.
        /// </summary>
        private UInt16 mLowestLabel = 1;
        private UInt16 mHighestLabel = 0; // no label yet
        private unsafe float* mRawImage = null;
        private unsafe byte* mFlsRawImage = null;
        /// <summary>
        /// Width and height bound IsInsideImage; while both are 0, every coordinate counts as
        /// outside.
        /// </summary>
        private int mWidth = 0;
        private int mHeight = 0;

        /// <summary>
        /// -1 means the value has not been computed for the current smoothed image;
        /// GetThresholdValue passes the -1 through to callers.
        /// </summary>
        private int mThreshOtsu = -1;
        private int mThreshMinError = -1;
        private int mThreshUnimodal = -1;

        // OpenCV
        private unsafe CvHistogram* mHistogram = null;
        private unsafe _IplImage* mImage = null; // original image
        private unsafe _IplImage* mFlsImage = null;
        private unsafe _IplImage* mObjectImage = null; // temporary image while calculating roughness
        private unsafe _IplImage* mRoughnessImage = null; // the image we derive the roughness from
        private unsafe _IplImage* mSmoothedImage = null; // presmoothed image
        private unsafe _IplImage* mThreshMask = null;
        private unsafe _IplImage* mMarkerMask = null;
        private unsafe _IplImage* mLabeledImage = null;
        private unsafe _IplImage* mTmpImage = null; // just a temporary image
        private unsafe _IplImage* mDrawMask = null; // used for manual painting of the threshold mask
        private unsafe _IplImage* mClearMask = null; // used for manual clearing of the threshold mask
        private unsafe SegmentationObjectPrivate* mObjectsPrivate = null;
        private int mObjectsPrivateSize = 0;
        /// <summary>
        /// GetObjects hands out this same list instance, so callers see later changes to it.
        /// </summary>
        private List<SegmentationObject> mObjects = new List<SegmentationObject>();

        // Interactive
        private InteractiveOperation mInteractiveOperation = null;

        // Cell region (position deviation)
        private unsafe _IplImage* mCellRegionMask = null;
        /// <summary>
        /// Stays -1 until something assigns it, and GetCellRegionGapPixelCount returns it as is.
        /// </summary>
        private int mCellRegionGapPixelCount = -1;

        // Debug
        private bool mDebugEnabled = false;
        /// <summary>
        /// Filled by Dbg only while debugging is enabled; the getters return copies rather than
        /// these collections.
        /// </summary>
        private readonly List<string> mDebugTexts = new List<string>();
        private readonly Dictionary<string, SegmentationDebugImage> mDebugImages
            =  new Dictionary<string, SegmentationDebugImage>();

        // Update steps
        private const int StepPresmooth = 1;
        private const int StepThreshold = 2;
        private const int StepMarkerMask = 4;
        private const int StepPrepareWS = 8;
        private const int StepRoughness = 16;
        private const int StepCalcObjects = 32;
        private const int StepManual = 64;
        private const int StepFilterObjects = 128;
        private const int StepAll = 255;

        // OpenCV C API constants
        private const int CV_GAUSSIAN = 2;
        private const int CV_THRESH_BINARY = 0;
        private const int CV_ADAPTIVE_THRESH_MEAN_C = 0;
        private const int CV_ADAPTIVE_THRESH_GAUSSIAN_C = 1;

        #endregion fields

        #region ctor & dtor

        /// <summary>
        /// The destructor of this handler is implicitly called when it gets garbage collected.
        /// The garbage collection calls this destructor on the finalizer thread.
        /// All this destructor does is calling the Dispose method with the disposing parameter set to false.
        /// 
        /// The destructor should not be called explicitly from the user's code.
        /// All cleanup must be done in the Dispose method.
        /// 
        /// If the user of this class calls Dispose when he is finished using the handler, the system
        /// will not call the destructor when the garbage collector checks the handler again.
        /// This means, he has more control over the system resources used by this
        /// segmentation handler.
        /// </summary>
        ~SegmentationHandler() { this.Dispose(false); }

        /// <summary>
        /// Frees native memory whether disposing is true or false, so both the finalizer and an
        /// explicit Dispose release the native buffers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            FreeUnmanagedResources();
        }

        public void Dispose()
        {
            // Freeing first and then suppressing finalization stops the finalizer from freeing the
            // same native buffers a second time; KeepAlive keeps the object reachable until both
            // calls are done.
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion ctor & dtor

        #region interface

        /// <summary>
        /// Sets the main image first, then the second image.
        /// </summary>
        public void SetImages(IPImage image, IPImage flsImage)
        {
            this.SetImage(image);
            this.SetFlsImage(flsImage);
        }

        public unsafe void GetThresholdMask(IPImage dst)
        {
            this.ImageCopyExternal(this.mThreshMask, dst);
        }

        /// <summary>
        /// Reads mSettings into a local once, so the method switches on a single settings object.
        /// </summary>
        public int GetThresholdValue()
        {
            SegmentationSettings settings = this.mSettings;
            if (settings == null)
                return -1;
            // Only simple, Otsu and MinErrorI map to a value; any other method gives -1. A cached
            // value can also still be -1 if it has not been computed since the last Presmooth.
            switch (settings.threshMethod)
            {
                case SegmentationThresholdMethod.ThreshSimple:
                    return settings.threshold;
                case SegmentationThresholdMethod.ThreshOtsu:
                    return this.mThreshOtsu;
                case SegmentationThresholdMethod.ThreshMinErrorI:
                    return this.mThreshMinError;
                default:
                    return -1;
            }
        }

        public unsafe void GetMarkerMask(IPImage dst)
        {
            this.ImageCopyExternal(this.mMarkerMask, dst);
        }

        public List<SegmentationObject> GetObjects()
        {
            return this.mObjects;
        }

        /// <summary>
        /// Recalculates the cell region mask and its gap pixel count.
        /// </summary>
        public void UpdateCellRegion(CancellationToken cancel)
        {
            // The return value of the tick count call is discarded. The cell region mask is
            // calculated before the gap pixel count.
            NativeModule.cvGetTickCount();
            this.CalcCellRegion();
            this.CalcGapPixelCount();
        }

        public unsafe void GetCellRegionMask(IPImage dst)
        {
            this.ImageCopyExternal(this.mCellRegionMask, dst);
        }

        public int GetCellRegionGapPixelCount()
        {
            return this.mCellRegionGapPixelCount;
        }

        // Manual

        public ManualDefineOperation BeginInteractiveDefineBoundary()
        {
            // A second Begin call while an operation is open returns null instead of replacing the
            // open operation.
            if (this.mInteractiveOperation != null)
                return null;
            ManualDefineOperation operation = new ManualDefineOperation(this);
            this.mInteractiveOperation = operation;
            return operation;
        }
        
        public ManualGrowShrinkOperation BeginInteractiveGrowShrink()
        {
            if (this.mInteractiveOperation != null)
                return null;
            ManualGrowShrinkOperation operation = new ManualGrowShrinkOperation(this);
            this.mInteractiveOperation = operation;
            return operation;
        }
        
        public void EndInteractive()
        {
            // The operation is finished before the field is cleared, so Finish still runs while
            // the handler treats it as the open operation.
            InteractiveOperation operation = this.mInteractiveOperation;
            if (operation != null)
            {
                operation.Finish();
                this.mInteractiveOperation = null;
            }
        }

        // Debug
        
        public void EnableDebug([MarshalAs(UnmanagedType.U1)] bool enabled) { this.mDebugEnabled = enabled; }

        /// <summary>
        /// Returns a copy, so callers can change the list without touching the handler's own debug
        /// history.
        /// </summary>
        public List<string> GetDebugTexts()
        {
            List<string> list = new List<string>();
            foreach (String s in mDebugTexts)
                list.Add(s);
            GC.KeepAlive(this);
            return list;
        }

        public List<SegmentationDebugImage> GetDebugImages()
        {
            List<SegmentationDebugImage> list = new List<SegmentationDebugImage>();
            foreach (SegmentationDebugImage image in mDebugImages.Values)
                list.Add(image);
            GC.KeepAlive(this);
            return list;
        }
        
        #endregion interface
        
        #region internals

        /// <summary>
        /// Uses half-open ranges; for a 640x480 image, x runs from 0 to 639 and y from 0 to 479.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsInsideImage(int x, int y)
        {
            return x >= 0 && x < this.mWidth && y >= 0 && y < this.mHeight;
        }

        /// <summary>
        /// Inclusive on both ends: with lowest 1 and highest 5, labels 1 to 5 count as objects and
        /// label 0 does not.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsObjectLabel(UInt16 label)
        {
            return label >= this.mLowestLabel && label <= this.mHighestLabel;
        }

        #endregion internals
        
        #region Segmentation private

        unsafe void Presmooth()
        {
            // Records the input before smoothing, so the debug output shows both images side by
            // side.
            this.Dbg(this.mImage, "Original image");

            // blur original image

            int size = this.mSettings.preSmoothKernelSize;
            if (size > 0)
            {
                // Forces an odd kernel size, as Gaussian smoothing needs an odd size: 4 becomes 5,
                // 5 stays 5 and 6 becomes 7. A size of 0 or less skips blurring and copies the
                // image unchanged.
                size = size - size % 2 + 1;
                NativeModule.cvSmooth(this.mImage, this.mSmoothedImage, CV_GAUSSIAN, size, size, 0, 0);
            }
            else
                NativeModule.cvCopy(this.mImage, this.mSmoothedImage, null);
            this.Dbg(this.mSmoothedImage, "Smoothed");

            // The automatic thresholds depend on the smoothed image, so they are invalidated here
            // and must be computed again.
            this.mThreshOtsu = -1;
            this.mThreshMinError = -1;
            this.mThreshUnimodal = -1;
        }

        unsafe void ThresholdManual(_IplImage* img)
        {
            // Clamps into the 8-bit range, so 300 becomes 255 and -5 becomes 0.
            int threshold = this.mSettings.threshold;
            if (threshold < 0)
                threshold = 0;
            else if (threshold > 255)
                threshold = 255;
            NativeModule.cvThreshold(img, this.mThreshMask, threshold, 255, CV_THRESH_BINARY);
            GC.KeepAlive(this);
        }

        unsafe void ThresholdAdaptive(_IplImage* img, [MarshalAs(UnmanagedType.U1)] bool gaussian)
        {
            SegmentationSettings settings = this.mSettings;

            // autoDiff moves the adaptive correction by the gap between the auto level and the
            // manual threshold. For example, auto level 10 and threshold 7 add 3 to the configured
            // correction.
            int autoDiff = settings.threshAutoLevel - settings.threshold;
            if (gaussian)
            {
                int blockSize = settings.threshAdaptiveGaussianBlockSize;
                // Rounds up to odd and then enforces a minimum of 5: 2 becomes 3 and then 5, while
                // 8 becomes 9.
                blockSize = blockSize - blockSize % 2 + 1;
                blockSize = blockSize < 5 ? 5 : blockSize;
                int correction = settings.threshAdaptiveGaussianCorrection + autoDiff;
                NativeModule.cvAdaptiveThreshold(
                    img, // src
                    this.mThreshMask, // dst
                                    255d   , // max value
                    CV_ADAPTIVE_THRESH_GAUSSIAN_C        , // adaptive method
                    CV_THRESH_BINARY                     , // threshold type
                    blockSize                            , // block size
                    correction                             // correction
                );
            }
            else
            {
                int blockSize = settings.threshAdaptiveMeanBlockSize;
                // Same odd-size and minimum-5 rule as the Gaussian branch, applied to the mean
                // block size.
                blockSize = blockSize - blockSize % 2 + 1;
                blockSize = blockSize < 5 ? 5 : blockSize;
                int correction = settings.threshAdaptiveMeanCorrection + autoDiff;
                NativeModule.cvAdaptiveThreshold(
                    img, // src
                    this.mThreshMask, // dst
                                    255d   , // max value
                    CV_ADAPTIVE_THRESH_MEAN_C         , // adaptive method
                    CV_THRESH_BINARY                  , // threshold type
                    blockSize                         , // block size
                    correction                          // correction
                );
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the step bits that must run to move from mSettings to s, and writes through
        /// manualStep the index of the first manual step that still has to be applied.
        /// </summary>
        unsafe int GetUpdateSteps(SegmentationSettings s, int* manualStep)
        {
            *manualStep = 0;

            SegmentationSettings old = this.mSettings;

            // With no earlier settings nothing can be reused, so every step runs and manualStep
            // stays 0.
            if (old == null)
                return StepAll;

            // Each group of setting comparisons below sets only the step that reads those settings
            // directly; the later cascade adds the steps that depend on it.
            int steps = 0;

            // filter
            if (old.preSmoothKernelSize != s.preSmoothKernelSize)
                steps |= StepPresmooth;

            // manual threshold calculation
            if (old.threshMethod != s.threshMethod
                || old.threshold != s.threshold
                || old.threshAutoLevel != s.threshAutoLevel
                || old.threshOtsuOffset != s.threshOtsuOffset
                || old.threshOtsuBlockSize != s.threshOtsuBlockSize
                || old.threshOtsuBlockRange != s.threshOtsuBlockRange
                || old.threshAdaptiveMeanBlockSize != s.threshAdaptiveMeanBlockSize
                || old.threshAdaptiveGaussianBlockSize != s.threshAdaptiveGaussianBlockSize
                || old.threshAdaptiveMeanCorrection != s.threshAdaptiveMeanCorrection
                || old.threshAdaptiveGaussianCorrection != s.threshAdaptiveGaussianCorrection
                || old.threshDoubleThresholdRange != s.threshDoubleThresholdRange
                || old.threshSmoothingKernelSize != s.threshSmoothingKernelSize
                || old.threshMorphOpenKernelSize != s.threshMorphOpenKernelSize)
                steps |= StepThreshold;

            // marker mask
            if (old.markersInitialSmoothSize != s.markersInitialSmoothSize
                || old.markersOpenSize != s.markersOpenSize
                || old.markersCloseMarkersSize != s.markersCloseMarkersSize)
                steps |= StepMarkerMask;

            // prepare segmentation
            if (old.wsUsePresmoothedImage != s.wsUsePresmoothedImage)
                steps |= StepPrepareWS;

            // roughness calculation
            if (old.roughnessWavinessKernelSize != s.roughnessWavinessKernelSize)
                steps |= StepRoughness;

            // filter objects
            if (old.filterMinAreaPxls != s.filterMinAreaPxls
                || old.filterMinRawHeight != s.filterMinRawHeight
                || old.filterMinRawSum != s.filterMinRawSum)
                steps |= StepMarkerMask;

            // morphological calculation
            if (old.perimeterPolyFitEpsilon != s.perimeterPolyFitEpsilon
                || old.hullConvexityMorphCloseSize != s.hullConvexityMorphCloseSize)
                steps |= StepFilterObjects;

            ////////

            // additional updates that follow updates of other steps
            if ((steps & StepPresmooth) != 0)
                steps |= StepThreshold;
            if ((steps & StepThreshold) != 0)
                steps |= StepMarkerMask;
            if ((steps & StepMarkerMask) != 0)
                steps |= StepPrepareWS;
            if ((steps & StepPrepareWS) != 0)
                steps |= StepCalcObjects;
            if ((steps & StepRoughness) != 0)
                steps |= StepCalcObjects;
            if ((steps & StepCalcObjects) != 0)
                steps |= StepFilterObjects;

            // manual steps: skip the unchanged ones
            if (s.manualSteps.Count >= old.manualSteps.Count && *manualStep < mSettings.manualSteps.Count)
            {
                while (mSettings.manualSteps[*manualStep] == s.manualSteps[*manualStep])
                {
                    (*manualStep)++;
                    if (*manualStep >= mSettings.manualSteps.Count)
                        break;
                }
            }

            // Manual steps build on the results of these four steps. If an old manual step no
            // longer matches, or an earlier step reruns while manual steps exist, the four steps
            // run again and every manual step is replayed from index 0.
            const int rerunSteps = StepThreshold | StepMarkerMask | StepPrepareWS | StepCalcObjects;
            old = this.mSettings;
            // Example: old [A,B] and new [A] leave manualStep at 0, which is below 2, so the rerun
            // is forced. Old [A,B] and new [A,B,C] with no other change give manualStep 2, so
            // there is no rerun.
            if ((old != null && *manualStep < old.manualSteps.Count)
                || (s.manualSteps.Count > 0 && (steps & rerunSteps) != 0))
            {
                steps |= rerunSteps;
                *manualStep = 0;
            }

            // The manual step bit is set only when manual steps remain to apply; in the [A,B,C]
            // example only step C (index 2) is run.
            if (*manualStep < s.manualSteps.Count)
                steps |= StepManual;

            // Object filtering follows any change to the objects, whether it came from calculation
            // or from manual edits.
            if ((steps & (StepCalcObjects | StepManual)) != 0)
                steps |= StepFilterObjects;

            GC.KeepAlive(this);
            return steps;
        }

        #endregion Segmentation private

        /// <summary>
        /// Text is both printed and kept only while debugging is enabled; otherwise the call does
        /// nothing.
        /// </summary>
        private void Dbg(string text)
        {
            if (this.mDebugEnabled)
            {
                Console.WriteLine("Segmentation: " + text);
                mDebugTexts.Add(text);
            }
            GC.KeepAlive(this);
        }

#region interactive
        // Manual painting
        public class InteractiveOperation
        {
            /// <summary>
            /// Does nothing by default; EndInteractive calls it before clearing the open operation.
            /// </summary>
            internal virtual void Finish()
            {
            }
        }

        public partial class ManualDefineOperation : InteractiveOperation, IDisposable
        {
            #region fields
            public bool HasHomePoint;
            public IntPoint HomePoint;
            public bool HasDrawPoint;
            public IntPoint DrawPoint;
            public bool DrawPointAtHome;
            public bool EnclosesArea;
            public List<IntPoint> Outline; // RENRIVAN.ImageProcessing.IntPoint
            private SegmentationHandler mHandler;
            private unsafe PointVector* mPoints;
            private unsafe cv.Mat* mLabelsMask;
            /// <summary>
            /// Last position passed to DrawAt; Hover compares against it to skip repeated mouse
            /// positions.
            /// </summary>
            private IntPoint mLastMousePoint;
            #endregion fields

            /// <summary>
            /// Ignores positions outside the image and positions equal to the last one. Otherwise
            /// it draws at the new position and then records that position, so each distinct pixel
            /// is drawn once in a row.
            /// </summary>
            public void Hover(int mouseX, int mouseY, [MarshalAs(UnmanagedType.U1)] bool snapToBoundary)
            {
                if (!(this.mHandler.IsInsideImage(mouseX, mouseY)))
                    GC.KeepAlive(this);
                else
                {
                    if (!(mouseX == mLastMousePoint.x && mouseY == mLastMousePoint.y))
                    {
                        this.DrawAt(mouseX, mouseY, snapToBoundary);
                        this.mLastMousePoint.x = mouseX;
                        this.mLastMousePoint.y = mouseY;
                    }
                }
            }
            #region dtor

            /// <summary>
            /// The point vector is destroyed before its storage is released; each pointer is
            /// checked for null so that a missing buffer is skipped.
            /// </summary>
            unsafe void FreeUnmanagedResources()
            {
                PointVector* points = this.mPoints;
                if (points != null)
                {
                    NativeModule.DestroyPointVector(points);
                    NativeModule.delete(points, 24ul);
                }

                cv.Mat* labelsMask = this.mLabelsMask;
                if (labelsMask != null)
                    NativeModule.DestroyMat(labelsMask, 1);

                GC.KeepAlive(this);
            }

            /// <summary>
            /// Native buffers are released only when disposing is true, meaning through an explicit
            /// Dispose.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                    this.FreeUnmanagedResources();
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            #endregion dtor
        }

        public partial class ManualGrowShrinkOperation : InteractiveOperation, IDisposable
        {
            #region fields

            public bool IsActive;
            public bool HasAdjusted;
            public int ActiveLabel;
            public List<SegmentationObject> Objects;

            private SegmentationHandler mHandler;
            private unsafe _IplImage* mOriginalThresh;
            private unsafe _IplImage* mFloodMask;

            private int mFloodX;
            private int mFloodY;
            /// <summary>
            /// Current flood level within the byte range 0 to 255; mInitialFloodLevel holds the
            /// starting level that HasAdjusted is compared against.
            /// </summary>
            private byte mFloodLevel;
            private byte mInitialFloodLevel;

            #endregion fields

            #region methods

            /// <summary>
            /// Has no effect unless the operation is active.
            /// </summary>
            public void Grow(byte amount)
            {
                if (this.IsActive)
                { 
                    // Caps the increase at the remaining headroom so the level cannot pass 255. At
                    // level 250, Grow(10) finds headroom 5 and raises the level to 255.
                    int increase, headroom = 255 - this.mFloodLevel;
                    if (headroom > amount)
                        increase = amount;
                    else
                        increase = headroom;
                    int newFloodLevel = this.mFloodLevel + increase;
                    this.mFloodLevel = (byte)newFloodLevel;
                    this.Fill((byte)newFloodLevel);
                    // HasAdjusted turns false again if the level returns to its initial value.
                    this.HasAdjusted = this.mFloodLevel != this.mInitialFloodLevel;
                }
            }

            /// <summary>
            /// Has no effect unless the operation is active.
            /// </summary>
            public void Shrink(byte amount)
            {
                if (this.IsActive)
                {
                    int newLevel;
                    byte flood = this.mFloodLevel;
                    byte decrease;
                    // Caps the decrease at the current level so the byte cannot wrap below 0. At
                    // level 3, Shrink(10) lowers the level by 3 to 0.
                    if (flood <= amount)
                        decrease = flood;
                    else
                        decrease = amount;
                    newLevel = this.mFloodLevel - decrease;
                    this.mFloodLevel = (byte)newLevel;
                    this.Fill((byte)newLevel);
                    this.HasAdjusted = this.mFloodLevel != this.mInitialFloodLevel;
                }
            }

            /// <summary>
            /// Records the fill as a manual threshold step whose pars hold x, y and then the level,
            /// in that order; the coordinates are cast to ushort.
            /// </summary>
            public SegmentationManualStep GetStep()
            {
                SegmentationManualStep step = new SegmentationManualStep();
                step.type = SegmentationManualStepType.ManualFillThreshold;
                step.pars.Add((ushort)this.mFloodX);
                step.pars.Add((ushort)this.mFloodY);
                step.pars.Add((ushort)this.mFloodLevel);
                GC.KeepAlive(this);
                return step;
            }

            #endregion methods

            #region dtor

            /// <summary>
            /// Same pattern as the boundary operation: native buffers are released only on an
            /// explicit Dispose.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                    this.FreeUnmanagedResources();
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            #endregion dtor
        }
#endregion interactive

        /// <summary>
        /// None is an alias of Full (0), and Marker and Mode2Partial are aliases of Markers (2), so
        /// a switch on this enum cannot tell aliases apart.
        /// </summary>
        public enum UpdateMode
        {
            Full = 0,
            Threshold = 1,
            Markers = 2,
            None = Full,
            Marker = Markers,
            Mode2Partial = Markers
        }
    }
}
