using System;
using System.Numerics;

namespace RENRIVAN.ImageReconstruct
{
    /// <summary>
    /// Off-axis hologram reconstruction. Prepare cuts the first order out of the hologram spectrum,
    /// moves it to the middle and returns the complex object wave at the hologram plane;
    /// Reconstruction propagates it to the focal distance (given or found by autofocus) by the
    /// Fresnel transform, Reconstruction_ASM by the angular spectrum, and both write the selected
    /// value into a float result matrix. Spectrum positions are relative, 0.5 being the zero order.
    /// </summary>
    public partial class Reconstruct
    {
        /// <summary>
        /// Where the last Prepare cut the order and the size of the hologram it came from;
        /// GetImageCenter measures from there.
        /// </summary>
        private double mOrderCenterX = 0.25;
        private double mOrderCenterY = 0.25;
        private int mHologramWidth = 1;
        private int mHologramHeight = 1;

        /// <summary>
        /// Microns in a unit of the Fresnel focal distances (the min- and max-size distances, the
        /// Fresnel focus range). The calibration's numbers give about 100: with it the max-size
        /// formula below turns the default min-size 2551.76 into 668 for the M4's camera (645.9
        /// calibrated, 104.6 would match), and a wave converging to 2551.76 units fits the order
        /// filter (0.4) across the sensor from about 89 on. The squared lateral magnification
        /// (5.3 / 0.6148)^2 = 74 would give 825 and overflow the filter, and the calibration passes
        /// no hologramUmPerPixel, so the unit is a constant. ASM distances are in microns.
        /// </summary>
        private const double FresnelUnitUm = 100.0;

        /// <summary>
        /// Copies size bytes from source to destination.
        /// </summary>
        public static unsafe void CopyMatrix(IntPtr destination, IntPtr source, int size)
        {
            Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), size, size);
        }

        /// <summary>
        /// Fresnel preparation into a matrix half the hologram size. The centre is the order's
        /// offset from the middle of the spectrum toward the corner of the quadrant, so 0.25 in
        /// quadrant 1 is the position 0.25.
        /// </summary>
        public void Prepare(Matrix pInMatrix, Matrix pOutMatrix, FFTFilterParams filterParams)
        {
            double signX = (filterParams.quadrant == 2 || filterParams.quadrant == 4) ? 1.0 : -1.0;
            double signY = (filterParams.quadrant == 3 || filterParams.quadrant == 4) ? 1.0 : -1.0;
            PrepareOrder(pInMatrix, pOutMatrix, filterParams, 0.5 + signX * filterParams.relativeImageCenterX, 0.5 + signY * filterParams.relativeImageCenterY);
        }

        /// <summary>
        /// Angular spectrum preparation into a matrix of the hologram size times the magnification.
        /// The centre is the order's position in the spectrum.
        /// </summary>
        public void Prepare_ASM(Matrix pInMatrix, Matrix pOutMatrix, FFTFilterParams filterParams, ReconstructionBuildParams buildParams)
        {
            PrepareOrder(pInMatrix, pOutMatrix, filterParams, filterParams.relativeImageCenterX, filterParams.relativeImageCenterY);
        }

        private unsafe void PrepareOrder(Matrix hologram, Matrix prepared, FFTFilterParams filterParams, double orderCenterX, double orderCenterY)
        {
            int w = hologram.Width;
            int h = hologram.Height;
            Complex[] spectrum = FourierOptics.HologramSpectrum(hologram, filterParams.edgeSmoothSize);

            int cx = (int)Math.Round((orderCenterX - 0.5) * w);
            int cy = (int)Math.Round((orderCenterY - 0.5) * h);
            double radius = filterParams.filtrationFactor * Math.Min(w, h) / 4.0;
            double border = filterParams.filtrationBorderFactor * w;

            int pw = prepared.Width;
            int ph = prepared.Height;
            Complex[] cut = new Complex[pw * ph];
            for (int y = 0; y < ph; y++)
            {
                int v = FourierOptics.SignedIndex(y, ph);
                for (int x = 0; x < pw; x++)
                {
                    int u = FourierOptics.SignedIndex(x, pw);
                    double weight = FourierOptics.FilterWeight(Math.Sqrt(u * u + v * v), radius, border);
                    if (weight > 0.0)
                    {
                        cut[y * pw + x] = spectrum[FourierOptics.Mod(cy + v, h) * w + FourierOptics.Mod(cx + u, w)] * weight;
                    }
                }
            }
            // Unscaled inverse over the hologram's pixel count gives the object wave's amplitude
            // whatever the prepared size.
            FourierOptics.Transform(cut, pw, ph, true);
            float* dst = (float*)prepared.pData.ToPointer();
            double scale = 1.0 / ((double)w * h);
            for (int i = 0; i < pw * ph; i++)
            {
                dst[2 * i] = (float)(cut[i].Real * scale);
                dst[2 * i + 1] = (float)(cut[i].Imaginary * scale);
            }

            mOrderCenterX = orderCenterX;
            mOrderCenterY = orderCenterY;
            mHologramWidth = w;
            mHologramHeight = h;
        }

        /// <summary>
        /// Fresnel reconstruction of a prepared matrix, see Reconstruction_ASM.
        /// </summary>
        public void Reconstruction(Matrix pInMatrix, Matrix pBackgroundMatrix, Matrix pOutMatrix, ReconstructionBuildParams @params, ReconstructionResult result, OutputMatrixSelection selection)
        {
            Reconstruction(pInMatrix, pBackgroundMatrix, pOutMatrix, @params, result, selection, false);
        }

        /// <summary>
        /// Angular spectrum reconstruction of a prepared matrix. A prepared background, when given,
        /// divides the object wave first. The result holds the selected matrix: the centred cut of
        /// relativeCutSize of the focused plane (RECONSTRUCTIONRESULT), the whole focused plane
        /// (PARAMETERFINDER) or the prepared wave itself (PREPARED), resampled to the result size.
        /// </summary>
        public void Reconstruction_ASM(Matrix pInMatrix, Matrix pBackgroundMatrix, Matrix pOutMatrix, ReconstructionBuildParams @params, ReconstructionResult result, OutputMatrixSelection selection)
        {
            Reconstruction(pInMatrix, pBackgroundMatrix, pOutMatrix, @params, result, selection, true);
        }

        private void Reconstruction(Matrix prepared, Matrix background, Matrix output, ReconstructionBuildParams p, ReconstructionResult result, OutputMatrixSelection selection, bool asm)
        {
            ComplexPlane plane = ReadPrepared(prepared, p);
            if (background != null)
            {
                // The background's wave divides out the wave front curvature with the rest.
                ComplexPlane b = ReadPrepared(background, p);
                double peak = 0.0;
                foreach (Complex c in b.Data)
                {
                    peak = Math.Max(peak, c.Magnitude);
                }
                double floor = peak * 1e-6;
                for (int i = 0; i < plane.Data.Length; i++)
                {
                    Complex c = b.Data[i];
                    plane.Data[i] = c.Magnitude > floor ? plane.Data[i] / c : Complex.Zero;
                }
            }
            else if (!asm && p.hologramImageMinSizeFocalDistance > 0.0)
            {
                // Without it the calibrated curvature is taken out: the wave converges to the
                // min-size distance.
                FourierOptics.Curve(plane.Data, plane.Width, plane.Height, plane.PitchX, plane.PitchY, p.hologramLaserWaveLength, p.hologramImageMinSizeFocalDistance * FresnelUnitUm);
            }

            double wavelength = p.hologramLaserWaveLength;
            Complex[] spectrum = null;
            if (asm)
            {
                spectrum = (Complex[])plane.Data.Clone();
                FourierOptics.Forward(spectrum, plane.Width, plane.Height);
            }
            Func<double, ComplexPlane> propagate = d => asm
                ? FourierOptics.PropagateASM(plane, spectrum, wavelength, d)
                : FourierOptics.PropagateFresnel(plane, wavelength, FourierOptics.EffectiveFresnelDistance(d * FresnelUnitUm, p.hologramImageMinSizeFocalDistance * FresnelUnitUm));

            double distance = p.focalDistance;
            if (p.autoFocus)
            {
                distance = FourierOptics.Minimize(d => FocusMeasure(propagate(d), p), p.focalDistanceRangeLow, p.focalDistanceRangeHigh);
                autoFocusResult.focalDistance = distance;
                autoFocusResult.focusValue = FocusMeasure(propagate(distance), p);
            }

            double relativeCut = 1.0;
            ComplexPlane source;
            if (selection.outputMatrixType == OutputMatrixTypes.PREPARED)
            {
                source = plane;
            }
            else
            {
                source = propagate(distance);
                if (selection.outputMatrixType == OutputMatrixTypes.RECONSTRUCTIONRESULT)
                    relativeCut = p.relativeCutSize;
            }

            int cutWidth = WriteOutput(source, relativeCut, output, selection, p.invertResult, p.horizontalFlip);

            // Pixel size in the sample: the hologram's calibrated microns per pixel where given,
            // else the camera pitch over the lens magnification.
            double cameraPixel = asm ? p.sensorSizeXUm * p.reconstructionMagnification / prepared.Width : p.sensorSizeXUm / (2.0 * prepared.Width);
            double sampleScale = p.hologramUmPerPixel > 0.0 ? p.hologramUmPerPixel / cameraPixel : 1.0 / p.lensMagnification;
            result.focalDistance = distance;
            result.micronsPerPixel = source.PitchX * sampleScale * cutWidth / output.Width;
        }

        /// <summary>
        /// Focus measure of a propagated plane, lowest in focus. The entropy types are taken at half
        /// resolution, MBTMINENTROPYLOW with the mean background trend divided out; TENEMBAUM, ASM
        /// and AF2 use the Tenenbaum gradient.
        /// </summary>
        private static double FocusMeasure(ComplexPlane plane, ReconstructionBuildParams p)
        {
            int w;
            int h;
            switch (p.autoFocusType)
            {
                case AutoFocusTypes.TENEMBAUM:
                case AutoFocusTypes.ASM:
                case AutoFocusTypes.AF2:
                    return FourierOptics.Tenenbaum(FourierOptics.CutAmplitude(plane, p.relativeCutSize, 1, out w, out h), w, h);
                case AutoFocusTypes.MBTMINENTROPYLOW:
                    return FourierOptics.Entropy(FourierOptics.CutAmplitude(plane, p.relativeCutSize, 2, out w, out h), w, h, true);
                case AutoFocusTypes.MINENTROPYLOW:
                    return FourierOptics.Entropy(FourierOptics.CutAmplitude(plane, p.relativeCutSize, 2, out w, out h), w, h, false);
                default:
                    return FourierOptics.Entropy(FourierOptics.CutAmplitude(plane, p.relativeCutSize, 1, out w, out h), w, h, false);
            }
        }

        private static unsafe ComplexPlane ReadPrepared(Matrix prepared, ReconstructionBuildParams p)
        {
            ComplexPlane plane = new ComplexPlane(prepared.Width, prepared.Height, p.sensorSizeXUm / prepared.Width, p.sensorSizeYUm / prepared.Height);
            float* src = (float*)prepared.pData.ToPointer();
            for (int i = 0; i < plane.Data.Length; i++)
            {
                plane.Data[i] = new Complex(src[2 * i], src[2 * i + 1]);
            }
            return plane;
        }

        /// <summary>
        /// Writes the centred cut of the source into the result, resampled, as the selected value
        /// and scale. Returns the cut width in source pixels.
        /// </summary>
        private static unsafe int WriteOutput(ComplexPlane source, double relativeCut, Matrix output, OutputMatrixSelection selection, bool invert, bool flip)
        {
            int cw = FourierOptics.CutSize(source.Width, relativeCut);
            int ch = FourierOptics.CutSize(source.Height, relativeCut);
            double x0 = (source.Width - cw) / 2;
            double y0 = (source.Height - ch) / 2;
            int ow = output.Width;
            int oh = output.Height;

            Complex[] values = new Complex[ow * oh];
            double maxAmplitude = 0.0;
            for (int y = 0; y < oh; y++)
            {
                double sy = y0 + (y + 0.5) * ch / oh - 0.5;
                for (int x = 0; x < ow; x++)
                {
                    double sx = x0 + (x + 0.5) * cw / ow - 0.5;
                    Complex c = FourierOptics.Sample(source, sx, sy);
                    values[y * ow + (flip ? ow - 1 - x : x)] = c;
                    maxAmplitude = Math.Max(maxAmplitude, c.Magnitude);
                }
            }

            float* dst = (float*)output.pData.ToPointer();
            for (int i = 0; i < values.Length; i++)
            {
                // Inverting takes the conjugate wave: the phase changes sign, the amplitude stays.
                double v = OutputValue(invert ? Complex.Conjugate(values[i]) : values[i], selection.outputValueType, maxAmplitude);
                if (selection.outputScaleType == OutputScaleTypes.LOG)
                    v = Math.Sign(v) * Math.Log10(1.0 + Math.Abs(v));
                dst[i] = (float)v;
            }
            return cw;
        }

        /// <summary>
        /// MASONBRINKUPDATED is the phase weighted by the amplitude relative to its maximum, so
        /// phase noise where little light arrives is damped. NONE takes the value as it is.
        /// </summary>
        private static double OutputValue(Complex c, OutputValueTypes type, double maxAmplitude)
        {
            switch (type)
            {
                case OutputValueTypes.PHASE:
                    return c.Phase;
                case OutputValueTypes.AMPLITUDE:
                    return c.Magnitude;
                case OutputValueTypes.INTENSTIY:
                    return c.Real * c.Real + c.Imaginary * c.Imaginary;
                case OutputValueTypes.IMAGINARYPART:
                    return c.Imaginary;
                case OutputValueTypes.MASONBRINKUPDATED:
                    return maxAmplitude > 0.0 ? c.Phase * c.Magnitude / maxAmplitude : 0.0;
                default:
                    return c.Real;
            }
        }

        /// <summary>
        /// Output without reconstruction: the hologram (HOLOGRAM; USERDEFINED keeps its 8-bit values
        /// unchanged) or its centred spectrum (SPECTRAL), resampled to the result size.
        /// </summary>
        public unsafe void ProcessImage(Matrix pInMatrix, Matrix pBackgroundMatrix, Matrix pOutMatrix, FFTFilterParams filterParams, OutputMatrixSelection selection)
        {
            ComplexPlane plane = new ComplexPlane(pInMatrix.Width, pInMatrix.Height, 1.0, 1.0);
            byte* src = (byte*)pInMatrix.pData.ToPointer();
            for (int i = 0; i < plane.Data.Length; i++)
            {
                plane.Data[i] = src[i];
            }
            if (selection.outputMatrixType == OutputMatrixTypes.SPECTRAL)
            {
                FourierOptics.Forward(plane.Data, plane.Width, plane.Height);
                plane.Data = FourierOptics.Center(plane.Data, plane.Width, plane.Height, false);
            }
            OutputMatrixSelection s = selection;
            if (selection.outputMatrixType == OutputMatrixTypes.USERDEFINED)
            {
                s = new OutputMatrixSelection { outputMatrixType = selection.outputMatrixType, outputValueType = OutputValueTypes.NONE, outputScaleType = OutputScaleTypes.LIN };
            }
            WriteOutput(plane, 1.0, pOutMatrix, s, false, false);
        }

        /// <summary>
        /// Smallest and largest value of a float matrix.
        /// </summary>
        public unsafe void GetMaxMin(Matrix pMatrix, ref double min, ref double max)
        {
            float* src = (float*)pMatrix.pData.ToPointer();
            min = double.MaxValue;
            max = double.MinValue;
            for (int i = 0; i < pMatrix.Width * pMatrix.Height; i++)
            {
                if (src[i] < min)
                    min = src[i];
                if (src[i] > max)
                    max = src[i];
            }
        }

        /// <summary>
        /// 256-bin histogram of a float matrix between min and max into an int buffer; maxPos is the
        /// fullest bin and minPos the emptiest.
        /// </summary>
        public unsafe void GetHistogram(Matrix pMatrix, double min, double max, ref int maxPos, ref int minPos, IntPtr pHistogram)
        {
            int* histogram = (int*)pHistogram.ToPointer();
            for (int i = 0; i < FourierOptics.HISTOGRAM_SIZE; i++)
            {
                histogram[i] = 0;
            }
            float* src = (float*)pMatrix.pData.ToPointer();
            double range = max - min;
            for (int i = 0; i < pMatrix.Width * pMatrix.Height; i++)
            {
                int bin = range > 0.0 ? (int)((src[i] - min) / range * FourierOptics.HISTOGRAM_SIZE) : 0;
                histogram[Math.Min(FourierOptics.HISTOGRAM_SIZE - 1, Math.Max(0, bin))]++;
            }
            maxPos = 0;
            minPos = 0;
            for (int i = 1; i < FourierOptics.HISTOGRAM_SIZE; i++)
            {
                if (histogram[i] > histogram[maxPos])
                    maxPos = i;
                if (histogram[i] < histogram[minPos])
                    minPos = i;
            }
        }

        /// <summary>
        /// Quadrant of the first order: the strongest spectrum peak in the upper half, away from the
        /// zero order; 1 when it lies left of the middle, 2 when right.
        /// </summary>
        public int GetImageQuadrant(Matrix pInMatrix)
        {
            int w = pInMatrix.Width;
            int h = pInMatrix.Height;
            Complex[] spectrum = FourierOptics.HologramSpectrum(pInMatrix, 0);
            double exclusion = Math.Min(w, h) / 8.0;
            double best = -1.0;
            int bestU = 0;
            for (int y = 0; y < h; y++)
            {
                int v = FourierOptics.SignedIndex(y, h);
                if (v >= 0)
                    continue;
                for (int x = 0; x < w; x++)
                {
                    int u = FourierOptics.SignedIndex(x, w);
                    if (Math.Sqrt(u * u + v * v) < exclusion)
                        continue;
                    double m = spectrum[y * w + x].Magnitude;
                    if (m > best)
                    {
                        best = m;
                        bestU = u;
                    }
                }
            }
            return bestU < 0 ? 1 : 2;
        }

        /// <summary>
        /// Position of the order in the hologram spectrum: the peak of the prepared wave's spectrum
        /// added to the centre the last Prepare cut at.
        /// </summary>
        public void GetImageCenter(Matrix pInMatrix, ReconstructionBuildParams @params, ref float centerX, ref float centerY, Matrix pDebugMatrix)
        {
            ComplexPlane plane = ReadPrepared(pInMatrix, @params);
            // A curved wave's spectrum is spread; taking out the curvature (radius the min-size
            // distance, when known) gathers it at the order's carrier.
            if (@params.hologramImageMinSizeFocalDistance > 0.0)
                FourierOptics.Curve(plane.Data, plane.Width, plane.Height, plane.PitchX, plane.PitchY, @params.hologramLaserWaveLength, @params.hologramImageMinSizeFocalDistance * FresnelUnitUm);
            FourierOptics.Forward(plane.Data, plane.Width, plane.Height);
            int best = 0;
            for (int i = 1; i < plane.Data.Length; i++)
            {
                if (plane.Data[i].Magnitude > plane.Data[best].Magnitude)
                    best = i;
            }
            int u = FourierOptics.SignedIndex(best % plane.Width, plane.Width);
            int v = FourierOptics.SignedIndex(best / plane.Width, plane.Height);
            centerX = (float)(mOrderCenterX + (double)u / mHologramWidth);
            centerY = (float)(mOrderCenterY + (double)v / mHologramHeight);
        }

        /// <summary>
        /// The distance in [low, high] where the Fresnel image is smallest: there the transform
        /// takes out the curvature of the wave front and gathers the light in the fewest pixels.
        /// </summary>
        public double FindImageMinSizeFocalDistance(Matrix pInMatrix, ReconstructionBuildParams @params, int low, int high)
        {
            ComplexPlane plane = ReadPrepared(pInMatrix, @params);
            return FourierOptics.Minimize(d => -FourierOptics.Concentration(plane, @params.hologramLaserWaveLength, d * FresnelUnitUm), low, high);
        }

        /// <summary>
        /// The distance where the Fresnel image of the whole sensor just fills the prepared matrix:
        /// the image spans (1/d - 1/f) (N pitch)^2 / lambda pixels, f being the min-size distance,
        /// both in microns. Kept within [low, high].
        /// </summary>
        public double FindImageMaxSizeFocalDistance(Matrix pInMatrix, ReconstructionBuildParams @params, int low, int high)
        {
            double pitch = @params.sensorSizeXUm / pInMatrix.Width;
            double inverse = FresnelUnitUm * @params.hologramLaserWaveLength / (pInMatrix.Width * pitch * pitch);
            if (@params.hologramImageMinSizeFocalDistance > 0.0)
                inverse += 1.0 / @params.hologramImageMinSizeFocalDistance;
            return Math.Min(high, Math.Max(low, 1.0 / inverse));
        }

        /// <summary>
        /// The widest ASM focus range: from the lowest ASM focus limit to the farthest distance
        /// the calibration searches.
        /// </summary>
        public void GetFocalLimits_ASM(ref double lowLimit, ref double highLimit)
        {
            lowLimit = 300;
            highLimit = 7000;
        }

        /// <summary>
        /// RMS contrast (standard deviation over mean) of a float image, leaving out a border of
        /// width / objectiveMagnification pixels on each side.
        /// </summary>
        public unsafe float GetHologramContrastValue(Matrix pInMatrix, int objectiveMagnification)
        {
            float* src = (float*)pInMatrix.pData.ToPointer();
            int bx = pInMatrix.Width / objectiveMagnification;
            int by = pInMatrix.Height / objectiveMagnification;
            double sum = 0.0;
            double sum2 = 0.0;
            int count = 0;
            for (int y = by; y < pInMatrix.Height - by; y++)
            {
                for (int x = bx; x < pInMatrix.Width - bx; x++)
                {
                    double v = src[y * pInMatrix.Width + x];
                    sum += v;
                    sum2 += v * v;
                    count++;
                }
            }
            double mean = sum / count;
            double variance = sum2 / count - mean * mean;
            return (float)(Math.Sqrt(Math.Max(0.0, variance)) / Math.Abs(mean));
        }
    }
}
