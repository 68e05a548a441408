/*
 * Holds the segmentation options a user edits (threshold method and level, minimum object size,
 * pre-smoothing and a list of manual edit steps). It converts them to and from two stored
 * revisions and to the full SegmentationSettings that segmentation consumes. ToHandlerSettings
 * derives most kernel and marker sizes from MinObjectSize and fixes the rest. Loading the R1
 * revision also builds a second SegmentationSettings with its own formulas and keeps it in
 * mOlderRevisionSettings; loading R2, resetting to defaults or ClearOldRevisionHandlerSettings
 * discards it. Equality ignores that field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Segmentation
{
    public class SegmentationUserSettings
    {
        public SegmentationThresholdMethod ThresholdMethod;
        /// <summary>
        /// Cast to byte in ToHandlerSettings, so only values 0 to 255 pass through unchanged.
        /// </summary>
        public int ThresholdLevel;
        public int MinObjectSize;
        public bool PreSmooth;
        /// <summary>
        /// LoadOther and ToHandlerSettings build new SegmentationManualStep objects for each entry
        /// rather than sharing this list's step objects.
        /// </summary>
        public List<SegmentationManualStep> ManualSteps = new List<SegmentationManualStep>();

        /// <summary>
        /// Non-null only after loading an R1 record or copying from an instance that has one;
        /// LoadDefaults, the R2 load and ClearOldRevisionHandlerSettings set it back to null.
        /// </summary>
        private SegmentationSettings mOlderRevisionSettings; // Carries user settings from Maestro 2 settings (same as three with checked mark).

        public SegmentationUserSettings(SegmentationUserSettings settings)
        {
            LoadOther(settings);
        }

        public SegmentationUserSettings()
        {
        }


        // NOLINTNEXTLINE
        public void LoadFromStoredSettings(StoredSegmentationSettingsR2 stored)
        {
            LoadFromStoredR2(stored);
        }
        // NOLINTNEXTLINE
        public void LoadFromStoredSettings(StoredSegmentationSettingsR1 stored)
        {
            LoadFromStoredR1(stored);
        }
        // NOLINTNEXTLINE
        public StoredSegmentationSettingsR2 SaveToStoredSettings()
        {
            return SaveToStoredR2();
        }
        // NOLINTNEXTLINE
        public SegmentationSettings ToHandlerSettings()
        {
            var handlerSetInfo = new SegmentationSettings();
            // With MinObjectSize 20 and PreSmooth on, this gives a pre-smooth kernel of 20/3 = 6,
            // open kernel 5, initial marker smooth 6, marker open 40/3 = 13, marker close 4,
            // waviness kernel 20 and hull close 40. Integer division truncates, so a MinObjectSize
            // below 3 gives a zero pre-smooth kernel.
            handlerSetInfo.preSmoothKernelSize = PreSmooth ? (MinObjectSize / 3) : (0);
            handlerSetInfo.threshMethod = ThresholdMethod;

            // The byte cast keeps only the low eight bits in the default unchecked context, so a
            // ThresholdLevel of 300 becomes 44.
            handlerSetInfo.threshold                        = (byte)ThresholdLevel;
            // These threshold parameters are constants that do not depend on the user's choices.
            handlerSetInfo.threshAutoLevel                  = 128;     
            handlerSetInfo.threshOtsuOffset                 = -5;
            handlerSetInfo.threshOtsuBlockSize              = 100;   
            handlerSetInfo.threshOtsuBlockRange             = 10;
            handlerSetInfo.threshAdaptiveMeanBlockSize      = 100;
            handlerSetInfo.threshAdaptiveMeanCorrection     = -6;  
            handlerSetInfo.threshAdaptiveGaussianBlockSize  = 170;
            handlerSetInfo.threshAdaptiveGaussianCorrection = -10; 
            handlerSetInfo.threshDoubleThresholdRange       = 10;
            handlerSetInfo.threshSmoothingKernelSize        = 0;

            handlerSetInfo.threshMorphOpenKernelSize        = MinObjectSize / 4;
            handlerSetInfo.markersInitialSmoothSize         = MinObjectSize / 3;
            handlerSetInfo.markersOpenSize                  = MinObjectSize * 2 / 3;
            handlerSetInfo.markersCloseMarkersSize          = MinObjectSize / 5;

            handlerSetInfo.wsUsePresmoothedImage            = true;

            handlerSetInfo.roughnessWavinessKernelSize      = MinObjectSize;

            handlerSetInfo.filterMinAreaPxls                = 0;
            handlerSetInfo.filterMinRawHeight               = 0;
            handlerSetInfo.filterMinRawSum                  = 0;
            handlerSetInfo.perimeterPolyFitEpsilon          = 0.35;
            handlerSetInfo.hullConvexityMorphCloseSize      = MinObjectSize*2;

            // A new list with a new step built from each entry, so the returned settings hold
            // neither this instance's list nor its step objects.
            handlerSetInfo.manualSteps = new List<SegmentationManualStep>();
            for (int i = 0; i < ManualSteps.Count; i++)
                handlerSetInfo.manualSteps.Add(new SegmentationManualStep(ManualSteps[i]));

            GC.KeepAlive(this);
            return handlerSetInfo;
        }

        // NOLINTNEXTLINE
        public bool HasOldRevisionHandlerSettings()
        {
            return mOlderRevisionSettings != null;
        }
        // NOLINTNEXTLINE
        public SegmentationSettings GetOldRevisionHandlerSettings()
        {
            // Returns the result of Copy rather than the field itself, and null when no R1 data is
            // held.
            var olderSettings = mOlderRevisionSettings;
            if (olderSettings != null)
            {
                var res = olderSettings.Copy();
                GC.KeepAlive(this);
                return res;
            }
            GC.KeepAlive(this);
            return null;
        }
        // NOLINTNEXTLINE
        public void ClearOldRevisionHandlerSettings()
        {
            mOlderRevisionSettings = null;
        }
        // NOLINTNEXTLINE
        public void Assign(SegmentationUserSettings settings)
        {
            LoadOther(settings);
        }
        /// <summary>
        /// Value equality through Compare: two nulls are equal, and null against non-null is not.
        /// </summary>
        public static bool operator ==(SegmentationUserSettings s1, SegmentationUserSettings s2)
        {
            return Compare(s1, s2);
        }
        public static bool operator !=(SegmentationUserSettings s1, SegmentationUserSettings s2)
        {
            return !Compare(s1, s2);
        }
        // NOLINTNEXTLINE
        public static SegmentationUserSettings Defaults()
        {
            // A fresh instance reset by LoadDefaults: minimum-error thresholding at level 128,
            // minimum object size 20, pre-smoothing on and no manual steps.
            var tbr = new SegmentationUserSettings();
            tbr.LoadDefaults();
            return tbr;
        }

        private void LoadDefaults()
        {
            ThresholdMethod = SegmentationThresholdMethod.ThreshMinErrorI;
            ThresholdLevel = 128;
            MinObjectSize = 20;
            PreSmooth = true;
            ManualSteps.Clear();
            mOlderRevisionSettings = null;
        }
        /// <summary>
        /// Shared by the copy constructor and Assign. It replaces every field and clears existing
        /// steps first, so nothing from before survives. A null source throws at the first field
        /// read.
        /// </summary>
        private void LoadOther(SegmentationUserSettings s)
        {                                             
            ThresholdMethod = s.ThresholdMethod;
            ThresholdLevel = s.ThresholdLevel;
            MinObjectSize = s.MinObjectSize;
            PreSmooth = s.PreSmooth;
            ManualSteps.Clear();
            for (int i = 0; i < s.ManualSteps.Count; i++)
                ManualSteps.Add(new SegmentationManualStep(s.ManualSteps[i]));
            // Cleared before the check so that a source without R1 data leaves none behind here
            // either.
            mOlderRevisionSettings = null;
            var olderSettings = s.mOlderRevisionSettings;
            if (olderSettings != null)
                mOlderRevisionSettings = olderSettings.Copy();
            GC.KeepAlive(this);
        }

        private void LoadFromStoredR1(StoredSegmentationSettingsR1 s)
        {
            // Maps R1 method codes 0 to 6 to the current enum. For codes 3 and 5, a non-zero
            // ThresholdMethodAdaptiveGaussian picks the Gaussian variant and 0 picks the mean
            // variant. Any unknown code falls back to the minimum-error method, the same as code
            // 6.
            switch (s.ThresholdMethod)
            {
                case 0: ThresholdMethod = SegmentationThresholdMethod.ThreshManual; break;
                case 1: ThresholdMethod = SegmentationThresholdMethod.ThreshOtsu; break;
                case 2: ThresholdMethod = SegmentationThresholdMethod.ThreshOtsuBlock; break;
                case 3: ThresholdMethod = s.ThresholdMethodAdaptiveGaussian == 0 ? SegmentationThresholdMethod.ThreshAdaptiveMean : SegmentationThresholdMethod.ThreshAdaptiveGaussian; break;
                case 4: ThresholdMethod = SegmentationThresholdMethod.ThreshDoubleOtsu; break;
                case 5: ThresholdMethod = s.ThresholdMethodAdaptiveGaussian == 0 ? SegmentationThresholdMethod.ThreshDoubleAdaptiveMean : SegmentationThresholdMethod.ThreshDoubleAdaptiveGaussian; break;
                case 6: ThresholdMethod = SegmentationThresholdMethod.ThreshMinErrorI; break;
                default: ThresholdMethod = SegmentationThresholdMethod.ThreshMinErrorI; break;
            }
            ThresholdLevel = s.ThresholdLevel;
            MinObjectSize = s.MinObjectSize;
            PreSmooth = s.PreSmooth != 0;
            ManualSteps.Clear();
            var stepBytes = s.ManualSteps;
            // R1 step blobs are fixed seven-byte records: one type byte followed by three UInt16
            // parameters. For example, type 2 with parameters 10, 20, 30 becomes a
            // ManualDeleteObject step with pars 10, 20, 30.
            if (stepBytes != null && stepBytes.Length > 0)
            {
                try
                {
                    var memStream = new MemoryStream(stepBytes, false);
                    var binReader = new BinaryReader(memStream);
                    // Reads until the end of the buffer. A truncated last record makes ReadUInt16
                    // throw, and the catch keeps the steps already added and drops the rest.
                    while (binReader.BaseStream.Position < binReader.BaseStream.Length)
                    {
                        SegmentationManualStep step = new SegmentationManualStep();
                        byte type = binReader.ReadByte();
                        switch (type)
                        {
                            case 0: step.type = SegmentationManualStepType.ManualAddMarker; break;
                            case 1: step.type = SegmentationManualStepType.ManualDeleteMarker; break;
                            case 2: step.type = SegmentationManualStepType.ManualDeleteObject; break;
                            case 3: step.type = SegmentationManualStepType.ManualFillThreshold; break;
                        }
                        step.pars.Add(binReader.ReadUInt16());
                        step.pars.Add(binReader.ReadUInt16());
                        step.pars.Add(binReader.ReadUInt16());
                        // unknown step types are read but skipped
                        if (type > 3)
                            continue;
                        ManualSteps.Add(step);
                    }
                }
                catch(Exception)
                {
                    //corrupt settings, drop silently NOLINT
                }
                
            }

            // Builds the settings kept for R1 data with formulas different from ToHandlerSettings.
            // For MinObjectSize 20, the pre-smooth kernel is 40/3 = 13 and the initial marker
            // smooth is 80/3 = 26. Marker close is 20/3 = 6 only when CloseMarkers is non-zero,
            // else 0. The adaptive mean block size is 102.
            var handlerSetInfo = new SegmentationSettings();
            handlerSetInfo.preSmoothKernelSize = PreSmooth ? (MinObjectSize*2 / 3) : (0);
            handlerSetInfo.threshMethod        = ThresholdMethod;
            handlerSetInfo.threshold = (byte)ThresholdLevel;
            handlerSetInfo.threshAutoLevel = 128;
            handlerSetInfo.threshOtsuOffset = -5;
            handlerSetInfo.threshOtsuBlockSize = 100;
            handlerSetInfo.threshOtsuBlockRange = 10;
            handlerSetInfo.threshAdaptiveMeanBlockSize = 102;
            handlerSetInfo.threshAdaptiveMeanCorrection = -6;
            handlerSetInfo.threshAdaptiveGaussianBlockSize = 170;
            handlerSetInfo.threshAdaptiveGaussianCorrection = -10;
            handlerSetInfo.threshDoubleThresholdRange = 10;
            handlerSetInfo.threshSmoothingKernelSize = 0;
            handlerSetInfo.threshMorphOpenKernelSize = MinObjectSize / 4;
            handlerSetInfo.markersInitialSmoothSize = MinObjectSize * 4 / 3;
            handlerSetInfo.markersOpenSize = MinObjectSize * 2 / 3;
            handlerSetInfo.markersCloseMarkersSize = s.CloseMarkers != 0 ? (MinObjectSize / 3) : (0);
            handlerSetInfo.wsUsePresmoothedImage = true;
            handlerSetInfo.roughnessWavinessKernelSize = MinObjectSize ;
            handlerSetInfo.filterMinAreaPxls = 0;
            handlerSetInfo.filterMinRawHeight = 0;
            handlerSetInfo.filterMinRawSum = 0;
            handlerSetInfo.perimeterPolyFitEpsilon = .35;
            handlerSetInfo.hullConvexityMorphCloseSize = MinObjectSize*2;
            handlerSetInfo.manualSteps = new List<SegmentationManualStep>();
            for (int i = 0; i < ManualSteps.Count; i++)
                handlerSetInfo.manualSteps.Add(new SegmentationManualStep(ManualSteps[i]));
            // The user-facing fields carry no CloseMarkers value, so this object is the only place
            // that flag survives.
            mOlderRevisionSettings = handlerSetInfo;
        }
        private void LoadFromStoredR2(StoredSegmentationSettingsR2 s)
        {
            // R2 stores the enum's integer value directly, so a number outside the enum is cast
            // through unchanged.
            ThresholdMethod = (SegmentationThresholdMethod)s.ThresholdMethod;
            mOlderRevisionSettings = null;
            ThresholdLevel = s.ThresholdLevel;
            MinObjectSize = s.MinObjectSize;
            PreSmooth = s.PreSmooth != 0;
            ManualSteps.Clear();
            byte[] stepBytes = s.ManualSteps;
            if (stepBytes != null && stepBytes.Length > 0)
            {
                try
                {
                    var memStream = new MemoryStream(stepBytes, false);
                    var binReader = new BinaryReader(memStream);
                    // R2 step records have variable length: one type byte, an Int32 parameter
                    // count, then that many UInt16 parameters. A count of 2 with parameters 5 and
                    // 7 takes 1 + 4 + 2×2 = 9 bytes. Any read past the end throws, and the catch
                    // keeps the steps completed so far.
                    while (binReader.BaseStream.Position < binReader.BaseStream.Length)
                    {
                        var step = new SegmentationManualStep();
                        // The type byte is cast without a range check, unlike in the R1 reader.
                        step.type = (SegmentationManualStepType)binReader.ReadByte();
                        int parCount = binReader.ReadInt32();
                        for (int i = 0; i < parCount; i++)
                            step.pars.Add(binReader.ReadUInt16());
                        ManualSteps.Add(step);
                    }
                }
                catch (Exception)
                {
                    //corrupt settings, drop silently NOLINT
                }
            }

            GC.KeepAlive(this);
        }
        /// <summary>
        /// Writes the layout LoadFromStoredR2 reads back. ManualSteps stays null when there are no
        /// steps, and the reader treats null and empty the same. The older revision settings are
        /// not saved, so a save followed by a reload drops them.
        /// </summary>
        private StoredSegmentationSettingsR2 SaveToStoredR2()
        {
            var tbr = new StoredSegmentationSettingsR2();
            tbr.ThresholdMethod = (int)ThresholdMethod;
            tbr.ThresholdLevel = ThresholdLevel;
            tbr.MinObjectSize = MinObjectSize ;
            tbr.PreSmooth = PreSmooth ? 1 : 0;
            tbr.ManualSteps = null;
            if (ManualSteps.Count > 0)
            {
                var memStream = new MemoryStream();
                var binWriter = new BinaryWriter(memStream);
                foreach (var step in ManualSteps)
                {
                    binWriter.Write((byte)step.type);
                    // Write(int) emits four bytes to match ReadInt32 on load; each parameter has
                    // to come out as two bytes to match ReadUInt16.
                    binWriter.Write(step.pars.Count);
                    foreach (var par in step.pars)
                        binWriter.Write(par);
                }
                tbr.ManualSteps = memStream.ToArray();
            }
            GC.KeepAlive(this);
            return tbr;
        }
        /// <summary>
        /// Checks the four scalar fields and the step count first, then compares steps pairwise
        /// with their != operator. i reaches the count only if no pair differed.
        /// </summary>
        private static bool Compare(SegmentationUserSettings p1, SegmentationUserSettings p2)
        {
            if (ReferenceEquals(p1, p2))
                return true;

            if (!ReferenceEquals(p1, null) && !ReferenceEquals(p2, null))
            {
                var equal = (p1.ThresholdMethod == p2.ThresholdMethod &&
                      p1.ThresholdLevel == p2.ThresholdLevel &&
                      p1.MinObjectSize == p2.MinObjectSize &&
                      p1.PreSmooth == p2.PreSmooth &&
                      p1.ManualSteps.Count == p2.ManualSteps.Count);
                if (equal)
                {
                    int i = 0;
                    for (;i < p1.ManualSteps.Count; i++)
                        if (p1.ManualSteps[i] != p2.ManualSteps[i])
                            break;
                    equal &= (i == p1.ManualSteps.Count);
                }
                return equal;
            }
            return false;
        }
    }
}
