using RENRIVAN.Common;
using System;
using System.Linq;
using System.Windows.Media;
using RENRIVAN.ImageReconstruct;
using System.Runtime.InteropServices;

namespace RENRIVAN.Reconstruction
{
    /// <summary>
    /// Main class that can take a hologram plus a set of holographic reconstruction settings and return a computed
    /// reconstructed image from it.
    /// </summary>
    public class HolographicReconstructor
    {
        public HolographicReconstructSettings Settings { get; set; }

        public HolographicReconstructor()
        {
        }

        /// <summary>
        /// One handler instance is shared by every reconstructor in the process, and the handler
        /// itself is the lock object for all calls into it.
        /// </summary>
        static Lazy<ReconstructionHandler> _reconstruction = new Lazy<ReconstructionHandler>(() => new ReconstructionHandler());

        /// <summary>
        /// Request a reconstruction based upon a hologram, method allocates the result object and buffer.
        /// </summary>
        /// <param name="hologram">Hologram to be reconstructed. This object must be an unmanaged object</param>
        /// <param name="request">The request settings</param>
        /// <returns>The final result is returned as a holographic result.</returns>
        public HolographicFrameResult Calculate( ImageData hologram, HolographicFrameRequest request)
        {
            return Calculate(hologram, request, IntPtr.Zero);
        }

        /// <summary>
        /// Request a reconstruction based upon a hologram.
        /// </summary>
        /// <param name="hologram">Hologram to be reconstructed. This object must be an unmanaged object</param>
        /// <param name="request">The request settings</param>
        /// <param name="buffer">Pre-allocated buffer to be used by the algorithim</param>
        /// <returns>The final result is returned as a holographic result.</returns>
        public HolographicFrameResult Calculate(ImageData hologram, HolographicFrameRequest request, IntPtr buffer)
        {
            // The native algorithm reads the hologram through its raw pointer, so the image must
            // already hold unmanaged data.
            if (!hologram.ValidUnmanaged)
                throw new InvalidOperationException();

            ReconstructionReq req = GetReqFromSettings(false);
            req.hologramMatrixBuffer = hologram.Data;
            req.hologramMatrixWidth = hologram.Width;
            req.hologramMatrixHeight = hologram.Height;
            req.reconstructionResultSelection = new ReconstructionResultSelection();
            req.reconstructionResultSelection.channel = request.Channel;
            req.reconstructionResultSelection.channelOption = request.ChannelOption;
            req.reconstructionResultSelection.scaleType = request.UseLogScale ? ReconstructionResultScaleTypes.LOG : ReconstructionResultScaleTypes.LIN;
            req.reconstructionAutoFocus = request.UseAutoFocus;
            req.reconstructionFocalDistance = request.FocalDistanceUm;
            
            if (request.UseBackgroundCompensation)
            {
                req.hologramBackgroundImageFileName = Settings.BackgroundHologramPath;
            }

            // A buffer allocated here is owned by the returned ImageData through this free action;
            // a buffer passed in by the caller stays the caller's to free.
            Action freeBuffer = null;
            if(buffer == IntPtr.Zero)
            {
                // The size is the fixed worst case, because the result dimensions are only known
                // after the reconstruction has run.
                buffer = Marshal.AllocHGlobal(GetRequiredBufferSize());
                freeBuffer = () => Marshal.FreeHGlobal(buffer);
            }
            req.reconstructionResult = buffer;
            /* heap currently problem in c++ lib of image reconstruct, so limit to one thread here */
            lock( _reconstruction)
            {
                _reconstruction.Value.ImmediateReconstruction(req);
            }
            HolographicFrameResult ret = new HolographicFrameResult();
            // The stride is passed as the width, so the result rows are read as tightly packed
            // single floats.
            ret.ImageData = new ImageData(req.reconstructionWidth, req.reconstructionHeight, buffer, req.reconstructionWidth, PixelFormats.Gray32Float, freeBuffer);
            ret.ImageMinValue = (float)req.reconstructionMinValueResult;
            ret.ImageMaxValue = (float)req.reconstructionMaxValueResult;
            ret.Histogram = req.reconstructionHistogramResult;
            ret.XYscaleUmPerPixel = req.reconstructionMicronsPerPixel;
            // With a fixed focus this holds what the reconstruction reports back, which may simply
            // echo the requested distance.
            ret.AFFocalDistanceUm = req.reconstructionFocalDistanceResult;
            if (request.KeepSourceHologram)
            {
                // The hologram is cloned so the result does not depend on the caller's buffer
                // after this method returns.
                ret.SourceHologram = hologram.CloneUnmanaged(IntPtr.Zero);
            }
            ret.SourceRequest = request;
            // Settings is a struct, so this stores a copy, and a later calibration does not change
            // the settings recorded in the result.
            ret.SourceSettings = Settings;
            return ret;
        }

        /// <summary>
        /// Gets the required buffer result size for a future calculate request
        /// </summary>
        public int GetRequiredBufferSize()
        {
            lock( _reconstruction)
            {
                return _reconstruction.Value.GetMaxRequiredResultBufferSize();
            }
        }

        /// <summary>
        /// To aid in configuring a recontruction sequence, it is required to compute the expected autofocus range for all AF channels.
        /// Since each algorithm has different behavior on the get go and is represented by a different reconstruction type, this request
        /// helps in determining the focus limits based upon the type of reconstruction.
        /// </summary>
        /// <param name="useMaxLimits">Uses max limits in case of ASM reconstruction type to allow for longer scans to be performed</param>
        /// <returns>Tuple containing minimum and maximum focal distance values</returns>
        public Tuple<double,double> GetFocalDistanceUmLimits(bool useMaxLimits)
        {
            // These starting values go out unchanged when the reconstruction type is neither
            // Fresnel nor ASM, because then no branch sets the limits.
            double  lowLimit = 0.0;
            double highLimit = 1.0;
            lock( _reconstruction)
            {
                _reconstruction.Value.CalculateFocalRange((float)Settings.Calibration.HologramImageMinSizeFocalDistance,
                    (float)Settings.Calibration.HologramImageMaxSizeFocalDistance, (float)Settings.ReconstructionRelativeCutSize,
                    Settings.ReconstructionWidth, Settings.ReconstructionType, ref lowLimit, ref highLimit,useMaxLimits);
            }
            return Tuple.Create(lowLimit, highLimit);
        }

        public void Calibrate(ImageData hologram)
        {
            if (!hologram.ValidUnmanaged)
                throw new InvalidOperationException();

            ReconstructionReq req = GetReqFromSettings(false);
            req.hologramMatrixBuffer = hologram.Data;
            req.hologramMatrixWidth = hologram.Width;
            req.hologramMatrixHeight = hologram.Height;
            lock( _reconstruction)
            {
                _reconstruction.Value.CalibrateCut(req);
            }
            HolographicCalibration calibration = new HolographicCalibration();
            calibration.ImageCutCenterX = (float)req.hologramRelativeCenterX;
            calibration.ImageCutCenterY = (float)req.hologramRelativeCenterY;
            calibration.HologramImageMaxSizeFocalDistance = req.hologramImageMaxSizeFocalDistance;
            calibration.HologramImageMinSizeFocalDistance = req.hologramImageMinSizeFocalDistance;
            calibration.Quadrant = req.hologramQuadrant;

            // Settings is a struct property, so the calibration is written into a copy and the
            // copy is assigned back; setting Settings.Calibration directly would change only a
            // temporary value.
            HolographicReconstructSettings s = Settings;
            s.Calibration = calibration;
            Settings = s;
        }

        /// <summary>
        /// Uses a fixed-focus Fresnel reconstruction of the unsigned sum channel, so the score does
        /// not depend on the user's reconstruction settings.
        /// </summary>
        public double CalculateDiagnosticsContrast(ImageData hologram)
        {
            if (!hologram.ValidUnmanaged)
                throw new InvalidOperationException();

            ReconstructionReq req = GetReqFromSettings(true);
            req.hologramMatrixBuffer = hologram.Data;
            req.hologramMatrixWidth = hologram.Width;
            req.hologramMatrixHeight = hologram.Height;
            req.reconstructionResultSelection = new ReconstructionResultSelection();
            req.reconstructionResultSelection.channel = Channels.SUM;
            req.reconstructionResultSelection.channelOption = ChannelOptions.UNSIGNED;
            req.reconstructionResultSelection.scaleType = ReconstructionResultScaleTypes.LIN;
            // This buffer is freed only on the normal path; an exception inside the reconstruction
            // skips the free.
            IntPtr buffer = Marshal.AllocHGlobal(GetRequiredBufferSize());
            req.reconstructionResult = buffer;
            double ret = 0.0;
            lock( _reconstruction)
            {
                _reconstruction.Value.ImmediateReconstruction(req);
                ret = _reconstruction.Value.CalculateContrast(buffer, req.reconstructionWidth, req.reconstructionHeight, Settings.LensMagnification);
            }
            // Infinity, NaN and any value that rounds to 0.00 are all reported as 0 contrast, so
            // callers get one value for a failed measure.
            if( double.IsInfinity(ret) || double.IsNaN(ret) || Math.Round(ret, 2) == 0.0)
            {
                ret = 0.0; /* sometimes return 0.0 and sometimes 0.01 for infinity */
            }
            Marshal.FreeHGlobal(buffer);
            return ret;
        }

        public double CalculateDiagnosticsNoise(ImageData hologram)
        {
            if (!hologram.ValidUnmanaged)
                throw new InvalidOperationException();

            ReconstructionReq req = GetReqFromSettings(true);
            req.hologramMatrixBuffer = hologram.Data;
            req.hologramMatrixWidth = hologram.Width;
            req.hologramMatrixHeight = hologram.Height;
            req.reconstructionResultSelection = new ReconstructionResultSelection();
            req.reconstructionResultSelection.channel = Channels.RED;
            req.reconstructionResultSelection.channelOption = ChannelOptions.RAW;
            req.reconstructionResultSelection.scaleType = ReconstructionResultScaleTypes.LIN;
            IntPtr buffer = Marshal.AllocHGlobal(GetRequiredBufferSize());
            req.reconstructionResult = buffer;
            double ret = 0.0;
            lock( _reconstruction)
            {
                _reconstruction.Value.ImmediateReconstruction(req);
                // The raw red channel contrast is scaled by 100; an invalid or near-zero result is
                // reported as 100.
                ret = (100.0f * _reconstruction.Value.CalculateContrast(buffer, req.reconstructionWidth, req.reconstructionHeight, Settings.LensMagnification));
            }
            if ( double.IsInfinity(ret) || double.IsNaN(ret) || Math.Round(ret, 2) == 0.0)
            {
                ret = 100.0; /* sometimes return 0.0 and sometimes 0.01 for infinity */
            }
            Marshal.FreeHGlobal(buffer);
            return ret;
        }

        /// <summary>
        /// With diagnostics set, the request uses autofocus off, focus at the calibrated max-size
        /// distance, cut size 0.85 and Fresnel, whatever the settings say.
        /// </summary>
        private ReconstructionReq GetReqFromSettings(bool diagnostics)
        {
            /* recover some settings to avoid changing the settings just to do a diags request, we will feed the 
             * reconstruction request with normal data */
            int width = Settings.ReconstructionWidth;
            int height = Settings.ReconstructionHeight;
            double relativeCutSize = Settings.ReconstructionRelativeCutSize;
            ReconstructionType type = Settings.ReconstructionType;
            bool autoFocus = true;
            // For normal requests this placeholder focus is replaced by the caller's focal
            // distance after the request is built.
            double focalDistance = 1e3;
            if (diagnostics)
            {
                autoFocus = false;
                focalDistance = Settings.Calibration.HologramImageMaxSizeFocalDistance;
                relativeCutSize = 0.85;
                type = ReconstructionType.FRESNEL;
            }
            ReconstructionReq ret = new ReconstructionReq();
            ret.productCode = Settings.ProductCode;
            ret.cameraUmPerPixel = Settings.CameraPixelSize;
            ret.reconstructionAutoFocus = autoFocus;
            ret.reconstructionRelativeCutSize = relativeCutSize;
            ret.reconstructionWidth = width;
            ret.reconstructionHeight = height;
            ret.reconstructionFocalDistance = focalDistance;
            ret.reconstructionMagnification = 1.0;

            ret.hologramLensMagnification = Settings.LensMagnification;
            ret.useDebug = false;
            ret.reconstructionType = type;
            ret.hologramRelativeCenterX = Settings.Calibration.ImageCutCenterX;
            ret.hologramRelativeCenterY = Settings.Calibration.ImageCutCenterY;
            ret.hologramImageMaxSizeFocalDistance = Settings.Calibration.HologramImageMaxSizeFocalDistance;
            ret.hologramImageMinSizeFocalDistance = Settings.Calibration.HologramImageMinSizeFocalDistance;
            ret.hologramQuadrant = Settings.Calibration.Quadrant;
            ret.hologramUmPerPixel = Settings.HologramUmPerPixel;
            ret.hologramLaserWaveLength = Settings.LaserWavelengthUm;
            if (ret.reconstructionType == ReconstructionType.FRESNEL)
            {
                // Fresnel takes the cut center as an offset from the middle; for example a
                // calibrated X of 0.25 is sent as 0.25 and a calibrated X of 0.3 as 0.2.
                ret.hologramRelativeCenterX = 0.5 - Settings.Calibration.ImageCutCenterX;
                ret.hologramRelativeCenterY = 0.5 - Settings.Calibration.ImageCutCenterY;
            }
            return ret;
        }

        /// <summary>
        /// Recover default quadrant values that can be used to reconstruct a hologram. The user normally would be expected to calibrate.
        /// </summary>
        public static HolographicReconstructSettings GetDefaultSettings(ProductCodes product)
        {
            HolographicReconstructSettings s = new HolographicReconstructSettings();
            if (product == ProductCodes.SpectroLive || product == ProductCodes.HoloMonitorM4)
            {
                s.ProductCode = product;
                s.HologramUmPerPixel = 0.6148;
                s.LaserWavelengthUm = 0.635;
                s.LensMagnification = 20;
                s.Calibration.ImageCutCenterX = 0.2509738f;
                s.Calibration.ImageCutCenterY = 0.2021322f;
                // The min-size focal distance is larger than the max-size one here, so the two
                // names do not mean low and high bounds of a range.
                s.Calibration.HologramImageMinSizeFocalDistance = 2551.76123046875;
                s.Calibration.HologramImageMaxSizeFocalDistance = 645.898010253906;
                s.Calibration.Quadrant = 1;
                s.ReconstructionType = ReconstructionType.ASM;
                s.ReconstructionWidth = 1024;
                s.ReconstructionHeight = 1024;
                s.ReconstructionRelativeCutSize = 0.7;
            }
            return s;
        }
    }
}
