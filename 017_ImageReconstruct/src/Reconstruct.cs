/*
 * Wraps a native reconstruction module and adds managed helpers. Construction runs the native
 * constructor before creating an autofocus result object. Progress is reported through an event
 * whose accessors update a shared delegate field under a lock, and raise_progressChanged invokes
 * it. Arithmetic helpers derive pixel scale and focal distance limits from optics parameters.
 * AllocateMatrix and FreeMatrix form a pair around native new and delete, logging each pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace RENRIVAN.ImageReconstruct
{
    public partial class Reconstruct
    {
        #region Messages Handling

        public delegate void ReconstructProgressEventHandler(int percent);

        /// <summary>
        /// Backing delegate for progressChanged; it is null while there are no subscribers.
        /// </summary>
        private ReconstructProgressEventHandler progressChangedHandler;

        #endregion Messages Handling

        #region Aux

        private AutoFocusResult autoFocusResult;

        public static void DebugPrint(string text)
        {
            // simple debug text output wrapper using Debug.Print from System.Diagnostics
            Debug.Print(text);
        }

        #endregion

        #region Public Functions

        public Reconstruct()
        {
            // The native constructor runs first, and the managed autofocus result is created only
            // after it returns.
            NativeModule.Reconstruct_Constructor();

            // ------- Create Autofocus -----------

            autoFocusResult = new AutoFocusResult();
        }

        public event ReconstructProgressEventHandler progressChanged
        {
            // Synchronized locks the instance, so concurrent add and remove calls cannot overwrite
            // each other's read-modify-write of the delegate field.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                progressChangedHandler = (ReconstructProgressEventHandler)Delegate.Combine(progressChangedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                progressChangedHandler = (ReconstructProgressEventHandler)Delegate.Remove(progressChangedHandler, value);
            }
        }

        protected void raise_progressChanged(int percent)
        {
            // A local copy keeps a concurrent removal from nulling the field between the check and
            // the call.
            ReconstructProgressEventHandler handler = progressChangedHandler;
            if (handler != null)
            {
                handler(percent);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean MeasureAberration(Matrix pInMatrix, ReconstructionBuildParams @params, MeasureAbberationResult result)
        {
            return true;
        }


        // calculates dx for fourier based on sensor pixel size and data
        public Double CalculateXYScaleMicronsPerPixel(int sensorWidth, double focalDistanceMicrons, double focalLengthMicrons, double cameraPixelSizeMicrons, double laserWaveLengthMicrons, double lensMagnification)
        {
            double outx, mp;

            // With focal length 2000 and distance 1000, mp is 1. If the two are equal, mp is 0 and
            // the next division yields infinity.
            mp = (focalLengthMicrons / focalDistanceMicrons - 1.0);

            // For magnification 10, mp 1, wavelength 0.5, width 2048 and pixel 5, the half-sensor
            // span is 5120. That gives 0.005 / 5120 = 9.765625e-7, scaled below to 0.9765625.
            outx = 0.1 / lensMagnification / mp * laserWaveLengthMicrons / (sensorWidth * 0.5 * cameraPixelSizeMicrons);
            outx = outx * (1000.0 * 1000.0);

            return outx;
        }

        public float CalculateOptimalFocalDistance(float hologramImageMinSizeFocalDistance, float hologramImageMaxSizeFocalDistance, float relativeCutSize, int requestedWidth)
        {
            double focalDistance;
            double focalMax;

            float focalDistCalculated;

            // With max 100, min 200 and cut 0.5, this is 102400, focalMax is 102400 / (200 - 100)
            // = 1024, and width 1024 gives 1024 * 200 / 2048 = 100. Equal min and max make the
            // divisor zero.
            focalDistance = hologramImageMaxSizeFocalDistance * 2048.0 * relativeCutSize;

            // The quotient is rounded to float before it is stored back in a double.
            focalMax = (float)(focalDistance / ((double)hologramImageMinSizeFocalDistance - (double)hologramImageMaxSizeFocalDistance));

            // calculate focal distance for specified requested width
            focalDistCalculated = (float)(focalMax * hologramImageMinSizeFocalDistance / ((float)requestedWidth + focalMax));

            return focalDistCalculated;
        }

        public void CalculateFocalRange_ASM(float hologramImageMinSizeFocalDistance, float hologramImageMaxSizeFocalDistance, ref double lowLimit, ref double highLimit)
        {
            // fixed asm limits
            lowLimit = 300;
            // Both limits are constants and ignore the distance arguments.
            highLimit = 2100;
        }

        public void CalculateFocalRange_Fresnel(
            float hologramImageMinSizeFocalDistance, 
            float hologramImageMaxSizeFocalDistance,
            float relativeCutSize,
            int requestedWidth,
            ref double lowLimit, ref double highLimit)
        {
            double tmp;
            double focalDistance;
            double focalMax;

            focalDistance = hologramImageMaxSizeFocalDistance * 2048.0 * relativeCutSize;

            // This uses the same focalMax derivation as CalculateOptimalFocalDistance, so
            // highLimit equals that method's result for the same inputs.
            focalMax = (float)(focalDistance / ((double)hologramImageMinSizeFocalDistance - (double)hologramImageMaxSizeFocalDistance));

            tmp = focalMax * hologramImageMinSizeFocalDistance;

            // lower limit
            lowLimit = tmp / (focalMax + 2048.0);

            // upper limit for the requested width
            highLimit = tmp / ((float)requestedWidth + focalMax);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static Boolean GetDebugMatrix(Matrix pOutMatrix, [MarshalAs(UnmanagedType.U1)] Boolean logarithmic)
        {
            return true;
        }

        public static IntPtr AllocateMatrix(int Size)
        {
            IntPtr matrix;
            unsafe
            {
                // A negative Size wraps to a huge ulong in this unchecked cast. The returned
                // pointer must be released through FreeMatrix.
                matrix = new IntPtr(NativeModule.@new((ulong)Size));
            }
            // Debug.Print is conditional on DEBUG, so release builds drop this log.
            DebugPrint("##### AllocateMatrix:"+matrix.ToString()+ " "+ Size);
            return matrix;

        }

        public static void FreeMatrix(IntPtr intPtr)
        {
            DebugPrint("##### FreeMatrix:" + intPtr.ToString());
            unsafe
            {
                // The pointer should come from AllocateMatrix, because it goes straight to the
                // native delete.
                NativeModule.delete(intPtr.ToPointer(), 0ul);
            }
        }

        #endregion
    }
}
