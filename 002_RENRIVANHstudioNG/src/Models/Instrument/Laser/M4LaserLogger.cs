/*
 * Sweeps the laser over a grid of temperatures and currents and records NumSamples contrast and
 * exposure readings at each grid point. The readings go into two arrays indexed [temperature,
 * current, sample], which are replaced on every call. Set the range, step and timing properties
 * before calling PerformLogScanAsync. The laser's current and target temperature from before the
 * scan are written back when it ends, whether it completes, is cancelled or fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4Laser;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Instrument.Laser;
using RENRIVAN.UIBase;


namespace RENRIVAN.HstudioNG.Models.Instrument.Laser
{
    public class M4LaserLogger
    {
        public float StartTemp { get; set; }
        public float EndTemp { get; set; }
        public float TempStep { get; set; }

        public float StartCurrent { get; set; }
        public float EndCurrent { get; set; }
        public float CurrentStep { get; set; }

        public int RestTimeMs { get; set; }
        public int NumSamples { get; set; }

        public double[,,] ContrastMeasurements { get; private set; }
        public double[,,] ExposureMeasurements { get; private set; }

        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }


        private M4LaserUnit mLaser;
        private IHoloMonitorM4 mInstrument;


        public M4LaserLogger(M4LaserUnit laser, IHoloMonitorM4 instrument)
        {
            mLaser = laser;
            mInstrument = instrument;
        }

        
        public async Task PerformLogScanAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Initialize measurement buffers
            int tempCount = (int)((EndTemp + 0.001 * TempStep - StartTemp) / TempStep) + 1;
            // Both endpoints are counted, and 0.1% of a step is added to absorb float rounding.
            // Example: start 20, end 25, step 0.5 gives (5 + 0.0005) / 0.5 = 10.001, truncated to
            // 10, plus 1 = 11 points. The loops below use the same tolerance, so they walk the
            // same points.
            int currentCount = (int)((EndCurrent + 0.001 * CurrentStep - StartCurrent) / CurrentStep) + 1;


            ContrastMeasurements = new double[tempCount, currentCount, NumSamples];
            ExposureMeasurements = new double[tempCount, currentCount, NumSamples];


            int tempIndex = 0;
            var pg = new ProgressGenerator(progress);
            // There is one tick per temperature/current point, spread over a progress range of
            // 100.
            pg.PrepareTicks(tempCount * currentCount, 100);
            
            // save original parameters to restore them in case someone pulls the plug
            float currentMa = mLaser.Laser.LaserCurrentMa;
            // These values are read before the try block so that the finally block can always
            // restore them.
            float targetTemp = mLaser.Laser.TargetTemperature;


            try
            {
                StartTime = DateTime.Now;

                // perform scan
                for (float temp = StartTemp; temp <= EndTemp + TempStep * 0.001; temp += TempStep)
                {
                    int currentIndex = 0;

                    // The current is reset to the sweep's first value before the temperature
                    // changes. The temperature therefore settles at the current that the inner
                    // loop starts with.
                    await mLaser.SetCurrentAsync(StartCurrent, cancel);
                    await mLaser.SetAndStabilizeTemperatureAsync(temp, cancel);

                    for (float current = StartCurrent; current <= EndCurrent + CurrentStep * 0.001; current += CurrentStep)
                    {
                        await mLaser.SetCurrentAsync(current, cancel);


                        for (int measurementNo = 0; measurementNo < NumSamples; measurementNo++)
                        {
                            // Cancellation is checked before every reading, and the delay below
                            // also observes the token.
                            cancel.ThrowIfCancellationRequested();

                            await Task.Delay(RestTimeMs, cancel);
                            // The blocking measurement runs on the thread pool. Item1 is contrast
                            // and Item2 is exposure.
                            var measurement = await Task.Run(() => mInstrument.GetCalibrator().ObtainContrastAndExposure());

                            ContrastMeasurements[tempIndex, currentIndex, measurementNo] = measurement.Item1;
                            ExposureMeasurements[tempIndex, currentIndex, measurementNo] = measurement.Item2;
                        }

                        currentIndex++;
                        pg.Tick(1);
                    }

                    tempIndex++;
                }
            }
            finally
            {
                // restore laser values
                mLaser.Laser.LaserCurrentMa = currentMa;
                // The values are restored by plain property assignment, so there is no wait for
                // the temperature to stabilize. EndTime is set even when the scan throws.
                mLaser.Laser.TargetTemperature = targetTemp;
                EndTime = DateTime.Now;
            }
        }
    }
}
