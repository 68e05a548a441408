/*
 * Wraps one native Reconstruct object and one reusable ReconstructionPlan behind calls for focal
 * range, calibration, contrast and immediate reconstruction. HolographicReconstructor keeps a
 * single lazily created instance and locks it around every call, so each plan and algorithm call
 * runs on one thread at a time. A ReconstructionReq carries the inputs, and the handler writes
 * outputs such as the quadrant, focal distances, centre and result values back into that same
 * object.
 */
using RENRIVAN.Common;
using RENRIVAN.ImageReconstruct;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RENRIVAN.Reconstruction
{
    public sealed class ReconstructionHandler
    {
        public Reconstruct AlgorithmObject { get; private set; }
        /// <summary>
        /// Reused for every ImmediateReconstruction call rather than built per request, which is
        /// one reason callers serialise access.
        /// </summary>
        private ReconstructionPlan immediateReconstructionPlan;

        public ReconstructionHandler()
        {
            AlgorithmObject = new Reconstruct();
            immediateReconstructionPlan = new ReconstructionPlan(AlgorithmObject);
        }

        /// <summary>
        /// To aid in configuring a recontruction sequence, it is required to compute the expected autofocus range for all AF channels.
        /// Since each algorithm has different behavior on the get go and is represented by a different reconstruction type, this request
        /// helps in determining the focus limits based upon the type of reconstruction.
        /// </summary>
        /// <param name="hologramImageMinSizeFocalDistance">Minimum hologram focal distance specified at the instrument settings.</param>
        /// <param name="hologramImageMaxSizeFocalDistance">Maximum hologram focal distance specified at the instrument settings.</param>
        /// <param name="relativeCutSize">Relative cutting size to set the field of view.</param>
        /// <param name="requestedWidth">Requested width to set the field of view.</param>
        /// <param name="reconstructionType">Current reconstruction type as configured in the settings object.</param>
        /// <param name="lowLimit">Calculated lowest autofocus limit (Fresnel and ASM algorithms).</param>
        /// <param name="highLimit">Calculated highest autofocus limit (Fresnel and ASM algorithms).</param>
        /// <param name="useMaxLimits">Uses max limits in case of ASM reconstruction type to allow for longer scans to be performed</param>
        public void CalculateFocalRange(float hologramImageMinSizeFocalDistance, float hologramImageMaxSizeFocalDistance, float relativeCutSize, int requestedWidth, ReconstructionType reconstructionType, ref double lowLimit, ref double highLimit, bool useMaxLimits)
        {

            // Only Fresnel uses the cut size and requested width. Any type other than FRESNEL or
            // ASM leaves lowLimit and highLimit as the caller set them, which is 0.0 and 1.0 from
            // GetFocalDistanceUmLimits.
            if (reconstructionType == ReconstructionType.FRESNEL)
            {
                AlgorithmObject.CalculateFocalRange_Fresnel(hologramImageMinSizeFocalDistance, hologramImageMaxSizeFocalDistance, relativeCutSize, requestedWidth, ref lowLimit, ref highLimit);
            }
            else if (reconstructionType == ReconstructionType.ASM)
            {
                // With useMaxLimits, ASM ignores the calibrated distances and asks the algorithm
                // for its fixed limits.
                if (useMaxLimits)
                {
                    AlgorithmObject.GetFocalLimits_ASM(ref lowLimit, ref highLimit);
                }
                else
                {
                    AlgorithmObject.CalculateFocalRange_ASM(hologramImageMinSizeFocalDistance, hologramImageMaxSizeFocalDistance, ref lowLimit, ref highLimit);
                }
            }

        }

        /// <summary>
        /// Calculates the size of the reconstruction buffer for the graph reconstruction.
        /// </summary>
        /// <param name="request">Reconstruction request object.</param>
        /// <returns>Buffer in bytes.</returns>
        public int GetRequiredResultBufferSize(ReconstructionReq request)
        {
            int width = (int)(request.reconstructionWidth / 8.0 * 8.0);
            // Height keeps the hologram's aspect ratio, truncates, then rounds down to even. For
            // example, a 1000x777 hologram at width 1024 gives 795.6, which becomes 795, then
            // 397*2 = 794.
            int height = ((int)(((float)request.hologramMatrixHeight / (float)request.hologramMatrixWidth) * request.reconstructionWidth) / 2) * 2;
            return width*height;
        }

        public int GetMaxRequiredResultBufferSize()
        {
            // This is 16,777,216. HolographicReconstructor allocates this many bytes for every
            // result buffer, before the output size is known.
            return 4096*4096; /* width and height of the result is not yet known, so assume the maximum size this
                                    reconstruction could ever get */
        }

        /// <summary>
        /// Loads the hologram from a file or uses the caller's buffer, then builds a half-size
        /// prepared matrix. It detects the quadrant and prepares with a default filter, then finds
        /// the min-size focal distance and the image centre. It re-prepares with that centre, finds
        /// the max-size focal distance and writes quadrant, distances and centre into the request.
        /// If neither a file name nor a buffer is set it returns without changing the request.
        /// </summary>
        public unsafe void CalibrateCut(ReconstructionReq reconstructionReq)
        {
            Matrix preparedMatrix = new Matrix();
            FFTFilterParams filter = new FFTFilterParams();
            Matrix hologramMatrix = new Matrix();
            ReconstructionBuildParams param;

            // A file name takes precedence over a matrix buffer.
            if (reconstructionReq.hologramImageFileName != null)
            {
                // Converting to Gray8 gives one byte per pixel, matching the byte copy below.
                WriteableBitmap bmp = new WriteableBitmap(new FormatConvertedBitmap(new BitmapImage(new Uri(reconstructionReq.hologramImageFileName)), System.Windows.Media.PixelFormats.Gray8, null, 0));
                hologramMatrix.Height = bmp.PixelHeight;
                hologramMatrix.Width = bmp.PixelWidth;
                hologramMatrix.pData = Reconstruct.AllocateMatrix(hologramMatrix.Width * hologramMatrix.Height);

                bmp.Lock();
                byte* imageData;
                byte* hologramData;
                imageData = (byte*)bmp.BackBuffer.ToPointer();
                hologramData = (byte*)hologramMatrix.pData.ToPointer();
                // Copies row by row because BackBufferStride can exceed the width, while the
                // matrix is packed with exactly Width bytes per row.
                for (int j = 0; j < hologramMatrix.Height; j++)
                    for (int i = 0; i < hologramMatrix.Width; i++)
                        hologramData[i + j * hologramMatrix.Width] = imageData[i + j * bmp.BackBufferStride];
                bmp.Unlock();

            }
            else if (reconstructionReq.hologramMatrixBuffer != IntPtr.Zero)
            {
                hologramMatrix.Width = reconstructionReq.hologramMatrixWidth;
                hologramMatrix.Height = reconstructionReq.hologramMatrixHeight;
                // The caller's buffer is used directly, without a copy, and is not freed here.
                hologramMatrix.pData = reconstructionReq.hologramMatrixBuffer;
            }
            else
                return;

            // Integer halving, so a 1281x1024 hologram gives a 640x512 prepared matrix.
            preparedMatrix.Width = (hologramMatrix.Width / 2);
            preparedMatrix.Height = (hologramMatrix.Height / 2);

            // For a 640x512 prepared matrix this passes (641 * 513) * 8 = 2,630,664 to
            // AllocateMatrix.
            preparedMatrix.pData = Reconstruct.AllocateMatrix((preparedMatrix.Width + 1) * (preparedMatrix.Height + 1) * 8);

            // Every case sets the same values. The quadrant is replaced by the detected one before
            // the first Prepare, and the 0.25 centre only lasts until GetImageCenter.
            switch (reconstructionReq.productCode)
            {

                case ProductCodes.SpectroGo:
                    filter.edgeSmoothSize = 25;
                    filter.filtrationFactor = 0.2;
                    filter.quadrant = 1;
                    filter.relativeImageCenterX = 0.25;
                    filter.relativeImageCenterY = 0.25;
                    break;

                case ProductCodes.SpectroLive:
                    filter.edgeSmoothSize = 25;
                    filter.filtrationFactor = 0.2;
                    filter.quadrant = 1;
                    filter.relativeImageCenterX = 0.25;
                    filter.relativeImageCenterY = 0.25;
                    break;

                default:
                    filter.edgeSmoothSize = 25;
                    filter.filtrationFactor = 0.2;
                    filter.quadrant = 1;
                    filter.relativeImageCenterX = 0.25;
                    filter.relativeImageCenterY = 0.25;
                    break;

            }

            // The quadrant is detected from the raw hologram and becomes a calibration output.
            reconstructionReq.hologramQuadrant = AlgorithmObject.GetImageQuadrant(hologramMatrix);
            filter.useDebug = reconstructionReq.useDebug;
            filter.debugParameters = reconstructionReq.debugParameters;
            filter.quadrant = reconstructionReq.hologramQuadrant;
            AlgorithmObject.Prepare(hologramMatrix, preparedMatrix, filter);

            param = new ReconstructionBuildParams();
            // Chooses the autofocus type and focal search range per product. SpectroLive alone
            // uses ASM autofocus.
            switch (reconstructionReq.productCode)
            {
                case ProductCodes.SpectroGo:
                    param.autoFocusType = AutoFocusTypes.TENEMBAUM;
                    param.focalDistanceRangeHigh = 1800;
                    param.focalDistanceRangeLow = 1200;
                    param.invertResult = true;
                    break;
                case ProductCodes.SpectroLive:
                    param.autoFocusType = AutoFocusTypes.ASM;
                    param.focalDistanceRangeHigh = 2000;
                    param.focalDistanceRangeLow = 500;
                    param.invertResult = true;
                    break;
                default:
                    param.autoFocusType = AutoFocusTypes.TENEMBAUM;
                    param.focalDistanceRangeHigh = 2000;
                    param.focalDistanceRangeLow = 500;
                    param.invertResult = true;
                    break;
            }

            param.lensMagnification = reconstructionReq.hologramLensMagnification;
            // Physical sensor extent is pixel pitch times pixel count, for example 5.5 um * 1280 =
            // 7040 um.
            param.sensorSizeXUm = reconstructionReq.cameraUmPerPixel * hologramMatrix.Width;
            param.sensorSizeYUm = reconstructionReq.cameraUmPerPixel * hologramMatrix.Height;
            param.hologramLaserWaveLength = reconstructionReq.hologramLaserWaveLength;
            param.useDebug = reconstructionReq.useDebug;
            param.debugParameters = reconstructionReq.debugParameters;

            // SpectroLive searches the min-size distance between 1200 and 7000, and every other
            // product between 2000 and 5000.
            if (reconstructionReq.productCode == ProductCodes.SpectroLive)
                param.hologramImageMinSizeFocalDistance = AlgorithmObject.FindImageMinSizeFocalDistance(preparedMatrix, param, 1200, 7000);
            else
                param.hologramImageMinSizeFocalDistance = AlgorithmObject.FindImageMinSizeFocalDistance(preparedMatrix, param, 2000, 5000);

            float centerX = 0;
            float centerY = 0;
            // The centre is found on the first prepared matrix, and the null argument is passed
            // through unchanged.
            AlgorithmObject.GetImageCenter(preparedMatrix, param, ref centerX, ref centerY, null);
            filter.relativeImageCenterX = centerX;
            filter.relativeImageCenterY = centerY;
            // Preparing again with the found centre means the max-size search works on the centred
            // cut.
            AlgorithmObject.Prepare(hologramMatrix, preparedMatrix, filter);

            // Frees only the matrix allocated above from the file, and only after its last use in
            // the second Prepare. A caller's buffer stays with the caller.
            if (reconstructionReq.hologramImageFileName != null)
                Reconstruct.FreeMatrix(hologramMatrix.pData);

            // SpectroGo searches 900 to 1400, and SpectroLive and all other products search 500 to
            // 1500.
            if (reconstructionReq.productCode == ProductCodes.SpectroLive)
                param.hologramImageMaxSizeFocalDistance = AlgorithmObject.FindImageMaxSizeFocalDistance(preparedMatrix, param, 500, 1500);
            else if (reconstructionReq.productCode == ProductCodes.SpectroGo)
                param.hologramImageMaxSizeFocalDistance = AlgorithmObject.FindImageMaxSizeFocalDistance(preparedMatrix, param, 900, 1400);
            else
                param.hologramImageMaxSizeFocalDistance = AlgorithmObject.FindImageMaxSizeFocalDistance(preparedMatrix, param, 500, 1500);

            reconstructionReq.hologramImageMinSizeFocalDistance = param.hologramImageMinSizeFocalDistance;
            reconstructionReq.hologramImageMaxSizeFocalDistance = param.hologramImageMaxSizeFocalDistance;

            // Stored unmirrored. GetReqFromSettings later turns it into 0.5 minus the centre for
            // Fresnel requests.
            reconstructionReq.hologramRelativeCenterX = centerX;
            reconstructionReq.hologramRelativeCenterY = centerY;

            // Every path that gets past the early return frees the prepared matrix here.
            Reconstruct.FreeMatrix(preparedMatrix.pData);
        }

        /// <summary>
        /// Wraps the caller's float buffer without copying or freeing it. Width and height must
        /// describe what the buffer actually holds.
        /// </summary>
        public float CalculateContrast(IntPtr floatBuffer, int width, int height, int objectiveMagnification)
        {
            Matrix m = new Matrix();
            m.pData = floatBuffer;
            m.Width = width;
            m.Height = height;
            return AlgorithmObject.GetHologramContrastValue(m, objectiveMagnification);
        }

        /// <summary>
        /// Process and FormatResult run only when Setup returns true. Otherwise the request's
        /// output fields keep whatever they held.
        /// </summary>
        public void ImmediateReconstruction(ReconstructionReq request)
        {

            if (immediateReconstructionPlan.Setup(request) == true)
            {
                immediateReconstructionPlan.Process(request);
                immediateReconstructionPlan.FormatResult(request);
            }
        }
    }

    /// <summary>
    /// One mutable object used as both input and output. The handler and plan fill the result
    /// fields in place, and the caller reads them back afterwards.
    /// </summary>
    public class ReconstructionReq
    {
        public delegate void CallBack(ReconstructionReq reconstructionReq);
        public string hologramImageFileName;
        public string hologramBackgroundImageFileName;
        public IntPtr hologramMatrixBuffer;
        public int hologramMatrixWidth;
        public int hologramMatrixHeight;
        public double hologramLensMagnification;
        public double hologramLaserWaveLength;
        public double cameraUmPerPixel;
        public double hologramUmPerPixel;
        /// <summary>
        /// Relative cut centre. CalibrateCut writes it, and HolographicReconstructor feeds it back
        /// mirrored for Fresnel.
        /// </summary>
        public double hologramRelativeCenterX;
        public double hologramRelativeCenterY;
        /// <summary>
        /// Output of CalibrateCut, taken from GetImageQuadrant.
        /// </summary>
        public int hologramQuadrant;
        /// <summary>
        /// Both focal distances are calibration outputs of CalibrateCut, and both are inputs to
        /// later reconstructions and focal range calls.
        /// </summary>
        public double hologramImageMinSizeFocalDistance;
        public double hologramImageMaxSizeFocalDistance;
        public ProductCodes productCode;
        public ReconstructionResultSelection reconstructionResultSelection;
        public double reconstructionFocalDistance;
        public double reconstructionMagnification;
        public double reconstructionRelativeCutSize;
        public bool reconstructionAutoFocus;
        public int reconstructionWidth;
        public int reconstructionHeight;
        public double filtrationBorderFactor;
        public ReconstructionType reconstructionType;
        public CallBack callBack;
        public object tag;
        public int id;

        /// <summary>
        /// The focal distance actually used, which HolographicReconstructor reports as
        /// AFFocalDistanceUm.
        /// </summary>
        public double reconstructionFocalDistanceResult;
        /// <summary>
        /// Caller-owned output buffer that receives the reconstructed float image.
        /// </summary>
        public IntPtr reconstructionResult;
        public int[] reconstructionHistogramResult;

        /* Minimum and maximum values are explicitly outputs of the request.*/
        public double reconstructionMaxValueResult;
        /// <summary>
        /// Copied as floats into ImageMinValue and ImageMaxValue.
        /// </summary>
        public double reconstructionMinValueResult;

        /* XY-scale information, even though theoretically it should be unit, is not. */
        public double reconstructionMicronsPerPixel;
        /// <summary>
        /// Forwarded to both the filter and the build parameters in CalibrateCut.
        /// </summary>
        public DebugParameters debugParameters;
        public bool useDebug;

    }

    /// <summary>
    /// Adds no members, so callers can use this namespace's name for the base type.
    /// </summary>
    public class DebugParameters : RENRIVAN.ImageReconstruct.DebugParameters
    {
    }

    public class ReconstructionResultSelection
    {
        public ChannelOptions channelOption;
        public Channels channel;
        public ReconstructionResultScaleTypes scaleType;

        /// <summary>
        /// Defaults to the raw red channel on a linear scale. HolographicReconstructor sets all
        /// three fields explicitly anyway.
        /// </summary>
        public ReconstructionResultSelection()
        {
            channel = Channels.RED;
            channelOption = ChannelOptions.RAW;
            scaleType = ReconstructionResultScaleTypes.LIN;
        }
    }
}
