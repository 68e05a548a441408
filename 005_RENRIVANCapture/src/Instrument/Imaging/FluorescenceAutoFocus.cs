/*
 * Searches for the stage Z that gives the sharpest fluorescence image near a starting position,
 * and returns that Z without moving back to it. Each probe images a position through a new
 * SingleFluorescenceImageCapture and scores it with the Brenner gradient sum, caching scores by Z.
 * The search is a hill climb refined over four step sizes; each level starts from the best Z so
 * far and keeps the last direction. One constructor takes the parts directly, and the other
 * derives them from an instrument and a vessel configuration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Capture.ImageCapture;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.Utils;

namespace RENRIVAN.Capture.Instrument.Imaging
{
    public class FluorescenceAutoFocus
    {
        private ICamera mCamera;
        private IStage mStage;
        private IM4FlsModule mFlsModule;
        private IStageRoute mSafeMoveRoute;

        public FluorescenceAutoFocus(IM4FlsModule flsModule, IStage stage, IStageRoute safeMoveRoute)
        {
            mFlsModule = flsModule;
            mCamera = mFlsModule.Camera;
            mStage = stage;
            mSafeMoveRoute = safeMoveRoute;
        }

        public FluorescenceAutoFocus(IHoloMonitorM4 instrument, VesselConfiguration vesselConfiguration)
        {
            StageVesselTranslation translation = new StageVesselTranslation(instrument.GetStage(), vesselConfiguration, instrument.HardwareM4.StageToBodyPosition.Position);
            mSafeMoveRoute = new SafeMoveRoute() { Translation = translation };

            // Throws ArgumentException when the instrument has no fluorescence module; the route
            // is built before this check.
            if (!instrument.HasFluorescenceModule)
            {
                throw new ArgumentException();
            }

            mFlsModule = instrument.HardwareM4.FlsModule;
            mCamera = instrument.HardwareM4.FlsModule.Camera;
            mStage = instrument.GetStage();
        }
        
        public async Task<double> AutoFocus(StagePosition initialPosition, CancellationToken cancel)
        {
            var positionSharpnesses = new Dictionary<double, double>();

            int maxAllowedDirectionChanges = 1;
            double maxDeviationFromInitialPosition = 0.7;

            int maxIterPerLevel = 40;
            int nbrIter = 0;
            int nbrDirectionChanges = 0;
            bool directionIncrease = true;
            var currentFlsPos = initialPosition;
            // The first measurement sits outside the try block, so a cancellation during it
            // propagates instead of returning the initial Z.
            var bestSharpness = await CalculateSharpness(initialPosition,cancel);
            var bestZ = currentFlsPos.Z;
            positionSharpnesses.Add(initialPosition.Z, bestSharpness);
            var stepSizeLevels = new List<double> { 0.020, 0.010, 0.005, 0.002 };

            try
            {
                foreach (var stepSize in stepSizeLevels)
                {
                    var currStep = stepSize;
                    
                    // A level ends once direction changes exceed one, or once Z has moved 0.7 or
                    // more from the starting Z.
                    while (nbrIter < maxIterPerLevel && nbrDirectionChanges <= maxAllowedDirectionChanges && Math.Abs(currentFlsPos.Z - initialPosition.Z) < maxDeviationFromInitialPosition)
                    {
                        cancel.ThrowIfCancellationRequested();

                        currentFlsPos.Z = currentFlsPos.Z + (directionIncrease ? currStep : -currStep);

                        // A Z already measured is not imaged again; the step continues in the same
                        // direction without touching the best value or the change count.
                        if (positionSharpnesses.ContainsKey(currentFlsPos.Z))
                        {
                            var currentSharpness = positionSharpnesses[currentFlsPos.Z];
                        }
                        else
                        {
                            var currentSharpness = await CalculateSharpness(currentFlsPos, cancel);
                            positionSharpnesses.Add(currentFlsPos.Z, currentSharpness);

                            // An improvement counts as one direction change if none has happened
                            // yet, so a single later worse reading ends the level. A worse reading
                            // returns Z to the best so far and reverses direction. Example at step
                            // 0.020 from 1.000: 1.020 is better and 1.040 worse, so Z goes back to
                            // 1.020 heading down with two changes. The next level then starts
                            // there with step 0.010 downward.
                            if (currentSharpness > bestSharpness)
                            {
                                nbrDirectionChanges = nbrDirectionChanges == 0 ? 1 : nbrDirectionChanges;
                                bestSharpness = currentSharpness;
                                bestZ = currentFlsPos.Z;
                            }
                            else
                            {
                                currentFlsPos.Z = bestZ;

                                directionIncrease = !directionIncrease;
                                nbrDirectionChanges++;
                            }
                        }
                    }
                    // Counters reset for each level; direction and current Z carry over.
                    nbrIter = 0;
                    nbrDirectionChanges = 0;
                }
            }
            catch (OperationCanceledException) // returns the initial focus position when the autofocus is canceled
            {
                bestZ = initialPosition.Z;
            }

            return bestZ;
        }

        /// <summary>
        /// Each call builds a fresh capture object and moves and images through CaptureAsync. It
        /// then wraps the image data as 8-bit luminance with a 0 to 255 range for the sharpness
        /// measure.
        /// </summary>
        private async Task<double> CalculateSharpness(StagePosition position, CancellationToken cancel)
        {
            var flsImageCapture = new SingleFluorescenceImageCapture(mCamera, mStage, mSafeMoveRoute, mFlsModule);
            flsImageCapture.CapturePosition = position;
            await flsImageCapture.CaptureAsync(cancel);

            var colorImage = flsImageCapture.Image;
            return ImageProcessingUtils.Sharpness_BrennerGradientSum(new IPImage(colorImage.Width, colorImage.Height, IPImage.DataFormat.L8, colorImage.Data,
                    colorImage.DataRowStridePixels) { Min = 0, Max = 255 });
        }
    }
}
