/*
 * Turns a hologram into a reconstructed result through a shared native reconstruction object; the
 * hologram comes from an image file or a raw byte buffer. The plan owns fixed-size native buffers
 * that the constructor allocates once and the finalizer frees, and every Matrix it builds points
 * into one of them. Setup must run first: it loads the hologram, sizes the prepared and result
 * matrices, fills the filter, build and output parameters from the request, and sets the stage
 * flags. Process then runs the enabled stages while holding a lock on the algorithm object.
 * FormatResult copies the value range, histogram and result pixels back onto the request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;


namespace RENRIVAN.Reconstruction
{
    sealed class ReconstructionPlan
    {
        /// <summary>
        /// Stage switches that Setup writes from the requested channel and Process reads; all four
        /// start off.
        /// </summary>
        public bool bPreparation = false;
        public bool bBackgroundPreparation = false;
        public bool bReconstruction = false;
        public bool bFindCenter = false;
        public double backgroundZeroPeakValue = 1.0;

        /// <summary>
        /// Byte capacity of each raw hologram buffer at one byte per Gray8 pixel, so any width ×
        /// height up to 1,310,720 fits, e.g. 1280 × 1024.
        /// </summary>
        public const int HOLOGRAMMATRIX_MAX_SIZE = 1280 * 1024;
        /// <summary>
        /// Element caps for the prepared and result matrices, 4,194,304 each; Setup fails on any
        /// size above them.
        /// </summary>
        public const int PREPAREDMATRIX_MAX_SIZE = 2048 * 2048;
        public const int RESULTMATRIX_MAX_SIZE = 2048 * 2048;
        public const int HISTOGRAM_MAX_SIZE = 256;

        /// <summary>
        /// Receives the 256 ints GetHistogram writes; FormatResult copies them into the request.
        /// </summary>
        public IntPtr histogramBuffer = IntPtr.Zero;

        /// <summary>
        /// Shared parameter objects: Setup fills them, and Process changes the filter's image
        /// center and border factor between stages, so a run uses the last Setup's values plus
        /// those changes.
        /// </summary>
        public RENRIVAN.ImageReconstruct.FFTFilterParams fFTFilterParams = new RENRIVAN.ImageReconstruct.FFTFilterParams();
        public RENRIVAN.ImageReconstruct.ReconstructionBuildParams reconstructionBuildParams = new RENRIVAN.ImageReconstruct.ReconstructionBuildParams();
        public RENRIVAN.ImageReconstruct.OutputMatrixSelection outputMatrixSelection = new RENRIVAN.ImageReconstruct.OutputMatrixSelection();

        /// <summary>
        /// Each buffer is allocated once at its maximum size and reused by every Setup, so a Matrix
        /// only records width, height and a pointer into its buffer.
        /// </summary>
        public RENRIVAN.ImageReconstruct.Matrix preparedMatrix;
        public IntPtr preparedMatrixBuffer = IntPtr.Zero;

        public RENRIVAN.ImageReconstruct.Matrix preparedBackgroundMatrix;
        public IntPtr preparedBackgroundMatrixBuffer = IntPtr.Zero;

        public RENRIVAN.ImageReconstruct.Matrix resultMatrix;
        public IntPtr resultMatrixBuffer = IntPtr.Zero;

        public RENRIVAN.ImageReconstruct.Matrix hologramMatrix;
        public IntPtr hologramMatrixBuffer = IntPtr.Zero;

        public RENRIVAN.ImageReconstruct.Matrix backgroundHologramMatrix;
        public IntPtr backgroundHologramMatrixBuffer = IntPtr.Zero;

        /// <summary>
        /// The native reconstruction object; every instance call on it in Process and FormatResult
        /// happens inside lock (algorithmObject), so plans that share one object take turns stage
        /// by stage.
        /// </summary>
        RENRIVAN.ImageReconstruct.Reconstruct algorithmObject;
        /// <summary>
        /// Setup skips decoding the background again while the name matches; null means no
        /// background has been loaded yet.
        /// </summary>
        string lastHologramBackgroundImageFileName = null; // Last used background image file name.

        /// <summary>
        /// Allocates every native buffer at its largest size up front, counted in the units
        /// CopyMatrix uses: one per hologram pixel, four per result element and histogram bin,
        /// eight per prepared element.
        /// </summary>
        public ReconstructionPlan(RENRIVAN.ImageReconstruct.Reconstruct _algorithmObject )
        {
            histogramBuffer = ImageReconstruct.Reconstruct.AllocateMatrix(HISTOGRAM_MAX_SIZE * 4);
            preparedMatrixBuffer = ImageReconstruct.Reconstruct.AllocateMatrix(PREPAREDMATRIX_MAX_SIZE * 4 * 2);
            preparedBackgroundMatrixBuffer = ImageReconstruct.Reconstruct.AllocateMatrix(PREPAREDMATRIX_MAX_SIZE * 4 * 2);
            resultMatrixBuffer = ImageReconstruct.Reconstruct.AllocateMatrix(RESULTMATRIX_MAX_SIZE * 4);
            hologramMatrixBuffer = ImageReconstruct.Reconstruct.AllocateMatrix(HOLOGRAMMATRIX_MAX_SIZE);
            backgroundHologramMatrixBuffer = ImageReconstruct.Reconstruct.AllocateMatrix(HOLOGRAMMATRIX_MAX_SIZE);
            backgroundZeroPeakValue = 1.0;

            algorithmObject = _algorithmObject;
        }

        /// <summary>
        /// Frees the native buffers only when the garbage collector finalizes the plan; matrices
        /// built by this plan point into them and must not be used after that.
        /// </summary>
        ~ReconstructionPlan()
        {
            ImageReconstruct.Reconstruct.FreeMatrix(histogramBuffer);
            ImageReconstruct.Reconstruct.FreeMatrix(preparedMatrixBuffer);
            ImageReconstruct.Reconstruct.FreeMatrix(preparedBackgroundMatrixBuffer);
            ImageReconstruct.Reconstruct.FreeMatrix(resultMatrixBuffer);
            ImageReconstruct.Reconstruct.FreeMatrix(hologramMatrixBuffer);
            ImageReconstruct.Reconstruct.FreeMatrix(backgroundHologramMatrixBuffer);
        }

        /// <summary>
        /// Returns false when the request has no usable hologram, a size exceeds its buffer, or the
        /// product code, channel, scale type or channel option is not handled. A false return can
        /// come after hologramMatrix and other fields have already been replaced, so Process must
        /// not run after it.
        /// </summary>
        public bool Setup(ReconstructionReq request)
        {
            // Create hologram matrix.
            if (request.hologramImageFileName != null && File.Exists(request.hologramImageFileName))
            {
                // An existing image file takes precedence over a raw buffer; converting it to
                // Gray8 makes each pixel one byte, which the row copies rely on.
                BitmapImage hologramImage = new BitmapImage(new Uri(request.hologramImageFileName));
                WriteableBitmap hologramWriteableBitmap = new WriteableBitmap(new FormatConvertedBitmap(hologramImage, PixelFormats.Gray8, null, 0));

                // Checked before copying so the row copies cannot write past hologramMatrixBuffer.
                if (!FitsHologramBuffer(hologramWriteableBitmap))
                {
                    return false;
                }

                hologramMatrix = new RENRIVAN.ImageReconstruct.Matrix();
                hologramMatrix.Width = hologramWriteableBitmap.PixelWidth;
                hologramMatrix.Height = hologramWriteableBitmap.PixelHeight;
                hologramMatrix.pData = hologramMatrixBuffer;

                // Lock reserves the back buffer while its rows are read through BackBuffer.
                hologramWriteableBitmap.Lock();

                // Copies Width bytes of each row, skipping the back buffer's stride padding.
                for (int row = 0; row < hologramMatrix.Height; row++)
                    ImageReconstruct.Reconstruct.CopyMatrix(hologramMatrix.pData + row * hologramMatrix.Width, hologramWriteableBitmap.BackBuffer + row * hologramWriteableBitmap.BackBufferStride, hologramMatrix.Width);

                hologramWriteableBitmap.Unlock();
            }
            else if (request.hologramMatrixBuffer != IntPtr.Zero)
            {
                // The raw buffer is copied in one block, so it must hold width × height bytes in
                // rows without padding.
                if (!FitsHologramBuffer(request.hologramMatrixWidth, request.hologramMatrixHeight))
                {
                    return false;
                }

                hologramMatrix = new RENRIVAN.ImageReconstruct.Matrix();
                hologramMatrix.Width = request.hologramMatrixWidth;
                hologramMatrix.Height = request.hologramMatrixHeight;
                hologramMatrix.pData = hologramMatrixBuffer;

                ImageReconstruct.Reconstruct.CopyMatrix(hologramMatrix.pData, request.hologramMatrixBuffer, hologramMatrix.Width * hologramMatrix.Height);
            }
            else
            {
                return false;
            }

            preparedMatrix = new RENRIVAN.ImageReconstruct.Matrix();
            // Fresnel halves each side with integer division: 1280 × 1024 becomes 640 × 512, and
            // an odd width of 1281 becomes 640.
            if (request.reconstructionType == ReconstructionType.FRESNEL)
            {
                preparedMatrix.Width = hologramMatrix.Width / 2;
                preparedMatrix.Height = hologramMatrix.Height / 2;
            }
            else if (request.reconstructionType == ReconstructionType.ASM )
            {
                // ASM scales each side by the magnification and truncates, e.g. 1280 * 1.5 = 1920.
                // The product must stay within PREPAREDMATRIX_MAX_SIZE.
                preparedMatrix.Width = (int)( hologramMatrix.Width * request.reconstructionMagnification);
                preparedMatrix.Height = (int)( hologramMatrix.Height * request.reconstructionMagnification);
                // Example: magnification 2 on 1280 × 1024 gives 2560 × 2048 = 5,242,880 elements,
                // above 4,194,304, so Setup fails; the long cast keeps the product from
                // overflowing int.
                if ((long)preparedMatrix.Width * preparedMatrix.Height > PREPAREDMATRIX_MAX_SIZE)
                {
                    return false;
                }
            }

            preparedMatrix.pData = preparedMatrixBuffer;

            resultMatrix = new RENRIVAN.ImageReconstruct.Matrix();
            resultMatrix.Width = request.reconstructionWidth;
            // Height keeps the prepared aspect ratio at the requested width, is truncated, then
            // rounded down to even: with 640 × 512 prepared and width 999, 512 / 640 × 999 =
            // 799.2, which truncates to 799 and becomes 798.
            resultMatrix.Height = (int)((float)preparedMatrix.Height / preparedMatrix.Width * request.reconstructionWidth) / 2 * 2; 
            resultMatrix.pData = resultMatrixBuffer;
            // Uses long so that a large width times height cannot wrap past the check.
            if ((long)resultMatrix.Width * resultMatrix.Height > RESULTMATRIX_MAX_SIZE)
            {
                return false;
            }
            // The derived height is written back so the caller knows the result's shape.
            request.reconstructionHeight = resultMatrix.Height;

            // Reconstruction parameters.
            switch (request.productCode)
            {
                case ProductCodes.C11866:
                    fFTFilterParams.filtrationFactor = 0.4;
                    request.filtrationBorderFactor = 0.005;
                    break;
                case ProductCodes.ImagingSourceRolling:
                case ProductCodes.HoloMonitorM4:
                    fFTFilterParams.filtrationFactor = 0.4;
                    request.filtrationBorderFactor = 0.005;
                    break;

                default:
                    return false;
            }

            // A request quadrant of 0 falls back to quadrant 1 for every product code; any other
            // value passes through unchanged.
            if (request.hologramQuadrant == 0)
            {
                switch (request.productCode)
                {
                    case ProductCodes.C11866:
                        fFTFilterParams.quadrant = 1;
                        break;
                    case ProductCodes.ImagingSourceRolling:
                        fFTFilterParams.quadrant = 1;
                        break;

                    default:
                        fFTFilterParams.quadrant = 1;
                        break;
                }
            }
            else
            {
                fFTFilterParams.quadrant = request.hologramQuadrant;
            }

            // The request's relative center is only the starting point; when center finding is on,
            // Process replaces it in the filter parameters.
            fFTFilterParams.relativeImageCenterX = request.hologramRelativeCenterX;
            fFTFilterParams.relativeImageCenterY = request.hologramRelativeCenterY;
            fFTFilterParams.useDebug = request.useDebug;
            fFTFilterParams.debugParameters = request.debugParameters;

            reconstructionBuildParams.autoFocus = request.reconstructionAutoFocus;
            reconstructionBuildParams.focalDistance = request.reconstructionFocalDistance;
            reconstructionBuildParams.reconstructionMagnification = request.reconstructionMagnification;
            // Sensor size is the camera's per-pixel size times the hologram's pixel count on that
            // axis, e.g. 2 per pixel × 1280 pixels = 2560.
            reconstructionBuildParams.sensorSizeXUm = request.cameraUmPerPixel * hologramMatrix.Width;
            reconstructionBuildParams.sensorSizeYUm = request.cameraUmPerPixel * hologramMatrix.Height;
            reconstructionBuildParams.hologramUmPerPixel = request.hologramUmPerPixel;
            reconstructionBuildParams.lensMagnification = request.hologramLensMagnification;
            reconstructionBuildParams.hologramImageMinSizeFocalDistance = request.hologramImageMinSizeFocalDistance;
            reconstructionBuildParams.hologramImageMaxSizeFocalDistance = request.hologramImageMaxSizeFocalDistance;
            reconstructionBuildParams.hologramLaserWaveLength = request.hologramLaserWaveLength;
            reconstructionBuildParams.useDebug = request.useDebug;
            reconstructionBuildParams.debugParameters = request.debugParameters;

            // Chooses the autofocus type, focal distance search range and orientation for each
            // product; unknown codes fail here as well.
            switch (request.productCode)
            {
                case ProductCodes.C11866:
                    // Under ASM the first product code uses MBTMINENTROPYLOW with a range of 300
                    // to 2100; otherwise it uses MINENTROPYLOW with 1200 to 1800.
                    if ( request.reconstructionType == ReconstructionType.ASM)
                    {
                        reconstructionBuildParams.autoFocusType = RENRIVAN.ImageReconstruct.AutoFocusTypes.MBTMINENTROPYLOW;

                        reconstructionBuildParams.focalDistanceRangeHigh = 2100;
                        reconstructionBuildParams.focalDistanceRangeLow = 300;
                    }
                    else
                    {
                        reconstructionBuildParams.autoFocusType = RENRIVAN.ImageReconstruct.AutoFocusTypes.MINENTROPYLOW;

                        reconstructionBuildParams.focalDistanceRangeHigh = 1800;
                        reconstructionBuildParams.focalDistanceRangeLow = 1200;
                    }

                    // This product leaves the result unflipped but inverted; the other two product
                    // codes flip it horizontally and invert it.
                    reconstructionBuildParams.horizontalFlip = false;
                    reconstructionBuildParams.invertResult = true;
                    break;
                case ProductCodes.ImagingSourceRolling:
                case ProductCodes.HoloMonitorM4:
                    reconstructionBuildParams.autoFocusType = RENRIVAN.ImageReconstruct.AutoFocusTypes.MBTMINENTROPYLOW;

                    // Under ASM the range ends fixed at 300 to 2300. Otherwise it runs from the
                    // max-size focal distance up a quarter of the way toward the min-size one:
                    // with max 1200 and min 2000 the range is 1200 to (2000 − 1200) / 4 + 1200 =
                    // 1400.
                    if (request.reconstructionType == ReconstructionType.ASM)
                    {
                        reconstructionBuildParams.focalDistanceRangeHigh = (request.hologramImageMinSizeFocalDistance - request.hologramImageMaxSizeFocalDistance) / 4 + request.hologramImageMaxSizeFocalDistance;
                        reconstructionBuildParams.focalDistanceRangeLow = request.hologramImageMaxSizeFocalDistance / 4;
                        reconstructionBuildParams.focalDistanceRangeHigh = 2300;
                        reconstructionBuildParams.focalDistanceRangeLow = 300;
                    }
                    else
                    {
                        reconstructionBuildParams.focalDistanceRangeHigh = (request.hologramImageMinSizeFocalDistance - request.hologramImageMaxSizeFocalDistance) / 4 + request.hologramImageMaxSizeFocalDistance;
                        reconstructionBuildParams.focalDistanceRangeLow = request.hologramImageMaxSizeFocalDistance;
                    }

                    reconstructionBuildParams.horizontalFlip = true;
                    reconstructionBuildParams.invertResult = true;
                    break;
                default:
                    return false;
            }

            // Cut size and center are copied into the build parameters too; center finding later
            // updates only the filter parameters' copy.
            reconstructionBuildParams.relativeCutSize = request.reconstructionRelativeCutSize;
            reconstructionBuildParams.relativeImageCenterX = request.hologramRelativeCenterX;
            reconstructionBuildParams.relativeImageCenterY = request.hologramRelativeCenterY;

            // Resetting first means an unknown channel, which returns false, leaves every stage
            // off.
            bPreparation = false;
            bBackgroundPreparation = false;
            bReconstruction = false;
            bFindCenter = false;
            // GRAY, Pattern, RED and SUM run preparation, background preparation and
            // reconstruction. PREPARED and PARAMETERFINDER skip the background, and
            // PARAMETERFINDER also finds the center. The remaining channels run no stage, so
            // Process sends the raw hologram to ProcessImage.
            switch (request.reconstructionResultSelection.channel)
            {
                case Channels.GRAY:
                case Channels.Pattern:
                case Channels.RED:
                case Channels.SUM:
                    bPreparation = true;
                    bBackgroundPreparation = true;
                    bReconstruction = true;
                    bFindCenter = false;
                    outputMatrixSelection.outputMatrixType = RENRIVAN.ImageReconstruct.OutputMatrixTypes.RECONSTRUCTIONRESULT;
                    break;
                case Channels.RECONSTRUCTED:
                case Channels.HologramRaw:
                    bPreparation = false;
                    bBackgroundPreparation = false;
                    bReconstruction = false;
                    bFindCenter = false;
                    outputMatrixSelection.outputMatrixType = RENRIVAN.ImageReconstruct.OutputMatrixTypes.HOLOGRAM;
                    break;
                case Channels.SPECTRAL:
                    bPreparation = false;
                    bBackgroundPreparation = false;
                    bReconstruction = false;
                    bFindCenter = false;
                    outputMatrixSelection.outputMatrixType = RENRIVAN.ImageReconstruct.OutputMatrixTypes.SPECTRAL;
                    break;
                case Channels.PREPARED:
                    bPreparation = true;
                    bBackgroundPreparation = false;
                    bReconstruction = true;
                    bFindCenter = false;
                    outputMatrixSelection.outputMatrixType = RENRIVAN.ImageReconstruct.OutputMatrixTypes.PREPARED;
                    break;
                case Channels.PARAMETERFINDER:
                    bPreparation = true;
                    bBackgroundPreparation = false;
                    bReconstruction = true;
                    bFindCenter = true;
                    outputMatrixSelection.outputMatrixType = RENRIVAN.ImageReconstruct.OutputMatrixTypes.PARAMETERFINDER;
                    break;
                case Channels.USERDEFINED:
                    bPreparation = false;
                    bBackgroundPreparation = false;
                    bReconstruction = false;
                    bFindCenter = false;
                    outputMatrixSelection.outputMatrixType = RENRIVAN.ImageReconstruct.OutputMatrixTypes.USERDEFINED;
                    break;
                default:
                    return false;
            }

            // Background loading runs only for channels that use it; if no background file exists,
            // the stage turns off instead of Setup failing.
            if (bBackgroundPreparation)
            {
                if (request.hologramBackgroundImageFileName != null && File.Exists(request.hologramBackgroundImageFileName))
                {
                    // The background is decoded again only when its file name changes; otherwise
                    // backgroundHologramMatrix and its buffer keep the earlier pixels. The name is
                    // recorded only after a successful copy, so a size failure is retried on the
                    // next Setup.
                    if ( lastHologramBackgroundImageFileName != request.hologramBackgroundImageFileName )
                    {
                        BitmapImage hologramBackgroundImage = new BitmapImage(new Uri(request.hologramBackgroundImageFileName));
                        WriteableBitmap hologramBackgroundWriteableBitmap = new WriteableBitmap(new FormatConvertedBitmap(hologramBackgroundImage, PixelFormats.Gray8, null, 0));

                        if (!FitsHologramBuffer(hologramBackgroundWriteableBitmap))
                        {
                            return false;
                        }

                        backgroundHologramMatrix = new RENRIVAN.ImageReconstruct.Matrix();
                        backgroundHologramMatrix.Width = hologramBackgroundWriteableBitmap.PixelWidth;
                        backgroundHologramMatrix.Height = hologramBackgroundWriteableBitmap.PixelHeight;
                        backgroundHologramMatrix.pData = backgroundHologramMatrixBuffer;

                        hologramBackgroundWriteableBitmap.Lock();

                        for (int row = 0; row < backgroundHologramMatrix.Height; row++)
                            ImageReconstruct.Reconstruct.CopyMatrix(backgroundHologramMatrix.pData + row * backgroundHologramMatrix.Width, hologramBackgroundWriteableBitmap.BackBuffer + row * hologramBackgroundWriteableBitmap.BackBufferStride, backgroundHologramMatrix.Width);

                        hologramBackgroundWriteableBitmap.Unlock();

                        lastHologramBackgroundImageFileName = request.hologramBackgroundImageFileName;
                    }

                    // The prepared background takes the hologram's dimensions, not the background
                    // image's, so it matches preparedMatrix; under ASM the same formula has
                    // already passed the size check above.
                    preparedBackgroundMatrix = new RENRIVAN.ImageReconstruct.Matrix();
                    if (request.reconstructionType == ReconstructionType.FRESNEL)
                    {
                        preparedBackgroundMatrix.Width = hologramMatrix.Width / 2;
                        preparedBackgroundMatrix.Height = hologramMatrix.Height / 2;
                    }
                    else if (request.reconstructionType == ReconstructionType.ASM)
                    {
                        preparedBackgroundMatrix.Width = (int)(hologramMatrix.Width * request.reconstructionMagnification);
                        preparedBackgroundMatrix.Height = (int)(hologramMatrix.Height * request.reconstructionMagnification);
                    }

                    preparedBackgroundMatrix.pData = preparedBackgroundMatrixBuffer;
                }
                else
                {
                    // With no background file, this null is what Process passes to Reconstruction,
                    // Reconstruction_ASM or ProcessImage.
                    preparedBackgroundMatrix = null;
                    bBackgroundPreparation = false;
                }
            }

            // Maps the request's scale type onto the native one; any value that is not mapped
            // fails Setup.
            switch (request.reconstructionResultSelection.scaleType)
            {
                case ReconstructionResultScaleTypes.LIN:
                    outputMatrixSelection.outputScaleType = RENRIVAN.ImageReconstruct.OutputScaleTypes.LIN;
                    break;
                case ReconstructionResultScaleTypes.LOG:
                    outputMatrixSelection.outputScaleType = RENRIVAN.ImageReconstruct.OutputScaleTypes.LOG;
                    break;
                default:
                    return false;
            }

            // Several request options share one value type, e.g. CYAN, PhaseMagnitude, Average and
            // Normal all select PHASE; unmapped options fail Setup.
            switch (request.reconstructionResultSelection.channelOption)
            {
                case ChannelOptions.BLUE:
                case ChannelOptions.RAW:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.INTENSTIY;
                    break;
                case ChannelOptions.CYAN:
                case ChannelOptions.PhaseMagnitude:
                case ChannelOptions.Average:
                case ChannelOptions.Normal:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.PHASE;
                    break;
                case ChannelOptions.GREEN:
                case ChannelOptions.AmplitudeMagnitude:
                case ChannelOptions.UNSIGNED:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.AMPLITUDE;
                    break;
                case ChannelOptions.MAGENTA:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.IMAGINARYPART;
                    break;
                case ChannelOptions.RED:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.REALPART;
                    break;
                case ChannelOptions.YELLOW:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.NONE;
                    break;
                case ChannelOptions.GRAY:
                    outputMatrixSelection.outputValueType = RENRIVAN.ImageReconstruct.OutputValueTypes.MASONBRINKUPDATED;
                    break;
                // NONE keeps the value type from the previous Setup, or the default of a new
                // instance.
                case ChannelOptions.NONE:
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects negative sizes and any pixel count above the hologram buffer; long
        /// multiplication keeps large sizes from wrapping to a small int.
        /// </summary>
        private static bool FitsHologramBuffer(int width, int height)
        {
            return width >= 0 && height >= 0 && (long)width * height <= HOLOGRAMMATRIX_MAX_SIZE;
        }

        /// <summary>
        /// For a nonzero height the second test means stride ≥ width, so each Width-byte row copy
        /// stays inside its source row.
        /// </summary>
        private static bool FitsHologramBuffer(WriteableBitmap bitmap)
        {
            return FitsHologramBuffer(bitmap.PixelWidth, bitmap.PixelHeight)
                && (long)bitmap.PixelWidth * bitmap.PixelHeight <= (long)bitmap.BackBufferStride * bitmap.PixelHeight;
        }

        /// <summary>
        /// Runs the stages Setup enabled in a fixed order: center finding, background preparation,
        /// hologram preparation, then reconstruction, or ProcessImage on the raw hologram when
        /// reconstruction is off. Each stage takes the lock separately, and the last one writes
        /// focal distance and microns per pixel onto the request.
        /// </summary>
        public void Process(ReconstructionReq request)
        {
            if (bFindCenter)
            {
                // Center finding prepares once from a fixed 0.25, 0.25 start and calls
                // FindImageMinSizeFocalDistance with 1000 and 7000. It then gets the image center;
                // the found center overwrites the filter parameters, so the hologram preparation
                // below cuts around it.
                lock (algorithmObject)
                {
                    fFTFilterParams.relativeImageCenterX = 0.25;
                    fFTFilterParams.relativeImageCenterY = 0.25;

                    algorithmObject.Prepare(hologramMatrix, preparedMatrix, fFTFilterParams);

                    float imageCutCenterX = 0.0f;
                    float imageCutCenterY = 0.0f;
                    // This result replaces the request's min-size focal distance in the build
                    // parameters for the stages that follow.
                    reconstructionBuildParams.hologramImageMinSizeFocalDistance = algorithmObject.FindImageMinSizeFocalDistance(preparedMatrix, reconstructionBuildParams, 1000, 7000);
                    algorithmObject.GetImageCenter(preparedMatrix, reconstructionBuildParams, ref imageCutCenterX, ref imageCutCenterY, null);

                    fFTFilterParams.relativeImageCenterX = imageCutCenterX;
                    fFTFilterParams.relativeImageCenterY = imageCutCenterY;
                }
            }

            if (bBackgroundPreparation)
            {
                lock (algorithmObject)
                {
                    // The background is filtered with twice the request's border factor, e.g.
                    // 0.005 becomes 0.01; both stages share fFTFilterParams, so the hologram stage
                    // below has to set the factor again.
                    fFTFilterParams.filtrationBorderFactor = request.filtrationBorderFactor * 2;

                    if (request.reconstructionType == ReconstructionType.FRESNEL)
                    {
                        algorithmObject.Prepare(backgroundHologramMatrix, preparedBackgroundMatrix, fFTFilterParams);
                    }
                    else if (request.reconstructionType == ReconstructionType.ASM)
                    {
                        algorithmObject.Prepare_ASM(backgroundHologramMatrix, preparedBackgroundMatrix, fFTFilterParams, reconstructionBuildParams);
                    }
                }
            }

            if (bPreparation)
            {
                lock (algorithmObject)
                {
                    // Restores the undoubled factor, since the background stage may have doubled
                    // it.
                    fFTFilterParams.filtrationBorderFactor = request.filtrationBorderFactor;

                    if (request.reconstructionType == ReconstructionType.FRESNEL)
                    {
                        algorithmObject.Prepare(hologramMatrix, preparedMatrix, fFTFilterParams);
                    }
                    else if (request.reconstructionType == ReconstructionType.ASM)
                    {
                        algorithmObject.Prepare_ASM(hologramMatrix, preparedMatrix, fFTFilterParams, reconstructionBuildParams);
                    }
                }
            }

            lock (algorithmObject)
            {
                // Reconstruction reports its focal distance and microns per pixel back onto the
                // request.
                if (bReconstruction)
                {
                    RENRIVAN.ImageReconstruct.ReconstructionResult localReconstructionResult = new RENRIVAN.ImageReconstruct.ReconstructionResult();

                    if (request.reconstructionType == ReconstructionType.FRESNEL)
                    {
                        algorithmObject.Reconstruction(preparedMatrix, preparedBackgroundMatrix, resultMatrix, reconstructionBuildParams, localReconstructionResult, outputMatrixSelection);
                    }
                    else if (request.reconstructionType == ReconstructionType.ASM)
                    {
                        algorithmObject.Reconstruction_ASM(preparedMatrix, preparedBackgroundMatrix, resultMatrix, reconstructionBuildParams, localReconstructionResult, outputMatrixSelection);
                    }

                    request.reconstructionFocalDistanceResult = localReconstructionResult.focalDistance;
                    request.reconstructionMicronsPerPixel = localReconstructionResult.micronsPerPixel;
                }
                else 
                {
                    // Without reconstruction the raw hologram goes straight to ProcessImage, and
                    // the request gets the fixed values 1000 and 1.
                    algorithmObject.ProcessImage(hologramMatrix, preparedBackgroundMatrix, resultMatrix, fFTFilterParams, outputMatrixSelection);
                    request.reconstructionFocalDistanceResult = 1000;
                    request.reconstructionMicronsPerPixel = 1;
                }
            }
        }

        /// <summary>
        /// Must follow Process, since it reads resultMatrix: it sets the value range, fills a
        /// 256-bin histogram over that range, then copies Width × Height × 4 bytes of result into
        /// request.reconstructionResult, e.g. 3,200,000 bytes for 1000 × 800.
        /// </summary>
        public unsafe void FormatResult(ReconstructionReq request)
        {
            int tmpMaxPos = 0;
            int tmpMinPos = 0;

            lock (algorithmObject)
            {
                // USERDEFINED output uses a fixed range of 0 to 255; every other channel uses the
                // measured min and max of the result.
                if (request.reconstructionResultSelection.channel == Channels.USERDEFINED)
                {
                    request.reconstructionMinValueResult = 0;
                    request.reconstructionMaxValueResult = 255;
                }
                else
                {
                    algorithmObject.GetMaxMin(resultMatrix, ref request.reconstructionMinValueResult, ref request.reconstructionMaxValueResult);
                }
                algorithmObject.GetHistogram(resultMatrix, request.reconstructionMinValueResult, request.reconstructionMaxValueResult, ref tmpMaxPos, ref tmpMinPos, histogramBuffer);
            }

            int j;
            // Reads the histogram as 256 ints straight from native memory, which is why the method
            // is unsafe.
            int* reconstructionHistogramResultPointer = (int*)histogramBuffer.ToPointer();
            // A caller-supplied array is reused and must hold at least 256 entries, or the copy
            // loop throws IndexOutOfRangeException.
            if (request.reconstructionHistogramResult == null)
            {
                request.reconstructionHistogramResult = new int[HISTOGRAM_MAX_SIZE];
            }

            for (j = 0; j < HISTOGRAM_MAX_SIZE; j++)
            {
                request.reconstructionHistogramResult[j] = *reconstructionHistogramResultPointer;
                reconstructionHistogramResultPointer++;
            }

            // Conversion from unmanaged to managed memory for the resultImageBuffer.
            ImageReconstruct.Reconstruct.CopyMatrix(request.reconstructionResult, resultMatrix.pData, resultMatrix.Height * resultMatrix.Width * 4);
        }
    }
}
