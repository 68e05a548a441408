/*
 * Captures fluorescence frames from the instrument's fluorescence channel camera. Before
 * capturing, it moves the stage Z axis to a fluorescence focus derived from the current
 * holographic Z plus stored offsets, and it moves Z back afterwards. Single and continuous capture
 * both go through CaptureFrameAsync, which switches the two LEDs for the selected channel, grabs
 * images on a thread-pool thread and then restores the LED states. AutoFocus sweeps Z around the
 * expected focus and scores each channel A image with GetFocusScore. It then adds the best offset
 * to FocusSettings.ZAxisOffsetMm, which later captures use. Every stage move goes through
 * SetStageFocusAsync, which keeps X and Y.
 */
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.HstudioNG.Models.Instrument.Imaging
{
    // Produces at image frame feed from the fluorescense channel of the instrument
    public class FluorescenceFeed
    {
        private IStage mStage;

        /// <summary>
        /// Working copy of the focus offsets read from the camera settings. AutoFocus changes
        /// ZAxisOffsetMm here, and the settings object it was built from keeps its own value.
        /// </summary>
        public class FluorescenceFocusSettings
        {
            public double ZAxisOffsetMm { get; set; }
            public double ZAxisSWFocusOffsetUm { get; set; }
            public double ZAxisHolographicFocusMm { get; set; }

            public FluorescenceFocusSettings(M4Settings.FluorescenceSettings flsSettings)
            {
                this.ZAxisOffsetMm = flsSettings.ZAxisOffsetMm;
                this.ZAxisSWFocusOffsetUm = flsSettings.ZAxisSWFocusUm;
                this.ZAxisHolographicFocusMm = flsSettings.ZHolographicFocusMm;
            }
        }

        public class FluorescenceFrame
        {
            public ImageData mChannelA;
            /// <summary>
            /// 256 bins, one per 8-bit pixel value, filled by SetImageData.
            /// </summary>
            public int[] ChannelAHistogram;
            public int ChannelAMinValue;
            public int ChannelAMaxValue;

            public ImageData ChannelA
            {
                get { return mChannelA; } 
                set { this.SetImageData(value); }
            }
            public ImageData ChannelB;
            public DateTime CapturedAt;

            public FluorescenceFrame()
            {
                this.ChannelAHistogram = new int[256];
            }

            /// <summary>
            /// Recomputes the histogram, minimum and maximum only when a different ImageData
            /// reference is assigned, so reassigning the same object keeps the old statistics. Each
            /// pixel is read as one byte, with rows packed at a stride of Width bytes.
            /// </summary>
            private unsafe void SetImageData(ImageData data)
            {
                if (this.mChannelA != data)
                {
                    this.mChannelA = data;
                    for (int i = 0; i < 256; i++)
                    {
                        this.ChannelAHistogram[i] = 0;
                    }
                    // Starting at the opposite extremes lets the first pixel set both values; an
                    // image with zero pixels leaves them at Int32.MinValue and Int32.MaxValue.
                    this.ChannelAMaxValue = Int32.MinValue;
                    this.ChannelAMinValue = Int32.MaxValue;
                    for (int h = 0; h < data.Height; h++)
                    {
                        byte* rowP = (byte*)data.Data.ToPointer() + (h * data.Width);
                        for (int w = 0; w < data.Width; w++)
                        {
                            int value = rowP[w];
                            if (value < this.ChannelAMinValue)
                            {
                                this.ChannelAMinValue = value;
                            }
                            if (value > this.ChannelAMaxValue)
                            {
                                this.ChannelAMaxValue = value;
                            }
                            // A byte value lies in 0 to 255, so it always indexes inside the
                            // 256-entry array.
                            this.ChannelAHistogram[value]++;
                        }

                    }
                }
               
            }
        }

        public FluorescenceImagingChannel Channel { get; set; }

        public FluorescenceFocusSettings FocusSettings { get; set; }

        public FluorescenceChannelSelection Channels { get; set; }

        public int LedToCaptureDelayMs { get; set; }

        /// <summary>
        /// Throws ArgumentException when the instrument returns no fluorescence channel or no
        /// stage. Focus settings are copied from the camera settings once, here.
        /// </summary>
        public FluorescenceFeed(IHoloMonitorM4 instrument)
        {
            Channel = instrument.GetFluorescenceChannel() ?? throw new System.ArgumentException("No fluorescence channel");
            mStage = instrument.GetStage() ?? throw new System.ArgumentException("No stage");
            FocusSettings = new FluorescenceFocusSettings(Channel.Camera.Settings);
            LedToCaptureDelayMs = 10; // Default delay from LED ON to start of capture
        }

        // Captures a single, highly timing sensitive, frame from camera A or B or both,
        // depenedning on the current state of Channel.Led1On/Channel.Led2On and
        // FluorescenceChannelSelection set by user!
        public async Task<FluorescenceFrame> CaptureSingleAsync()
        {
            // Save all to manipulate on the go...
            double initialHoloFocus = mStage.CurrentPosition.Z;

            // Adjust to where we belieave the focus should be when we start
            await SetStageFocusAsync(initialHoloFocus + FocusSettings.ZAxisOffsetMm - (FocusSettings.ZAxisSWFocusOffsetUm / 1000.0));
            // Example: a holographic Z of 5.000 mm, ZAxisOffsetMm of 0.300 and
            // ZAxisSWFocusOffsetUm of 50 put the stage at 5.000 + 0.300 - 0.050 = 5.250 mm for
            // this capture; the saved Z is restored after it.
            FluorescenceFrame frame = await CaptureFrameAsync(this.Channels);

            // Restore configuration
            await SetStageFocusAsync(initialHoloFocus);

            return frame;
        }

        /// <summary>
        /// Runs until the token is cancelled, but checks the token only at the top of each pass, so
        /// a capture in progress finishes first. Each frame is awaited through frameReady before
        /// the next capture starts, so a slow handler slows the feed. Throws ArgumentException for
        /// a null callback.
        /// </summary>
        public async Task CaptureContinouslyAsync(CancellationToken cancel, Func<FluorescenceFrame, Task> frameReady)
        {
            if (frameReady == null)
            {
                throw new ArgumentException();
            }

            // Save all to manipulate on the go...
            double initialHoloFocus = mStage.CurrentPosition.Z;
            bool initialLed1On = Channel.Led1On;

            // With AutoLedOn, LED1 is forced on for the whole run; its prior state is put back
            // after the loop.
            Channel.Led1On = Channel.AutoLedOn ? true : initialLed1On;


            while (!cancel.IsCancellationRequested)
            {
                //After auto configuration, the stage may not yet be ready
                if (!mStage.InPosition)
                {
                    // Polls again after 200 ms instead of capturing while the stage is still
                    // moving.
                    await Task.Delay(200);
                }
                else
                {
                    // Adjust to where we belieave the focus should be when we start
                    await SetStageFocusAsync(initialHoloFocus + FocusSettings.ZAxisOffsetMm - (FocusSettings.ZAxisSWFocusOffsetUm / 1000.0));

                    // The focus move above repeats on every pass, so a change to FocusSettings
                    // during the run takes effect on the next frame.
                    FluorescenceFrame frame = await CaptureFrameAsync(this.Channels);
                    await frameReady(frame);
                }
            }

            //Restore LED state
            Channel.Led1On = initialLed1On;

            // Restore configuration
            await SetStageFocusAsync(initialHoloFocus);
        }

        // Do a few frame captures to find the stage focus position giving max focus score
        public async Task AutoFocus(double softwareFocusUm)
        {
            // Save initial focus
            double initialPosition = mStage.CurrentPosition.Z;

            // The target uses the softwareFocusUm argument, not
            // FocusSettings.ZAxisSWFocusOffsetUm. Example: Z 5.0 mm, offset 0.3 mm and 40 µm give
            // 5.26 mm.
            double initialFocus = initialPosition + FocusSettings.ZAxisOffsetMm - (softwareFocusUm / 1000.0);

            // Offsets run from -0.1 mm to +0.1 mm in 0.02 mm steps around initialFocus.
            double largeStep = 20.0 / 1000.0;          // Relative to initialFocus, NOT current focus within scan
            double startOffset = -largeStep * 5;
            double stopOffset = largeStep * 5;


            Channel.Led1On = true;
            Dictionary<double, int> focusScores = new Dictionary<double, int>();
            Dictionary<double, int> offsetScores = new Dictionary<double, int>();


            // A position the stage doesn't report as reached gets no score and is skipped after a
            // 200 ms wait.
            for (var offset = startOffset; offset <= stopOffset; offset += largeStep)
            {
                await SetStageFocusAsync(offset + initialFocus);
                if (mStage.InPosition)
                {
                    FluorescenceFrame frame = await CaptureFrameAsync(FluorescenceChannelSelection.A);
                    int score = GetFocusScore(frame.ChannelA);
                    focusScores.Add(offset + initialFocus, score);
                    offsetScores.Add(offset, score);
                }
                else
                {
                    await Task.Delay(200);
                }

            }
            double averageScore = offsetScores.Values.Average();

            int indexFirstOverAver = offsetScores.Values.ToList().FindIndex(s => s > averageScore);
            int indexLastOverAver = offsetScores.Values.ToList().FindLastIndex(s => s > averageScore);

            focusScores = focusScores.OrderBy(s => s.Key).ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);

            // Sorting by offset makes list index order match Z order for the peak search below.
            offsetScores = offsetScores.OrderBy(s => s.Key).ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);

            int maxValueIndex = offsetScores.Values.ToList().IndexOf(offsetScores.Values.Max());
            double offsetTofocus = offsetScores.Keys.ToList()[maxValueIndex];
            // The peak is refined only when it isn't the first or last scan point; otherwise its
            // offset is used unchanged. The refined offset is the score-weighted mean of the peak
            // and its neighbours. Example: scores 100, 300 and 200 at -0.02, 0 and +0.02 mm give
            // (-2 + 0 + 4) / 600 ≈ 0.0033 mm.
            if(maxValueIndex > 0 && maxValueIndex < offsetScores.Count - 1)
            {
                int i = maxValueIndex - 1;
                int to = maxValueIndex + 1;
                Dictionary<double, int> dataPoints = new Dictionary<double, int>();
                // The left neighbour is added only when it isn't the first scan point.
                if (i > 0)
                {
                    dataPoints.Add(offsetScores.Keys.ToList()[i], offsetScores.Values.ToList()[i]);
                }
                dataPoints.Add(offsetScores.Keys.ToList()[maxValueIndex], offsetScores.Values.ToList()[maxValueIndex]);
                

                if (to < offsetScores.Count)
                {
                    dataPoints.Add(offsetScores.Keys.ToList()[to], offsetScores.Values.ToList()[to]);
                }
               

                double weightedFocusScoreSum = 0.0d;
                int sumOfPeakScores = 0;
                foreach(KeyValuePair<double, int> kvp in dataPoints)
                {
                    weightedFocusScoreSum += (kvp.Key * kvp.Value);
                    sumOfPeakScores += kvp.Value;
                }
                offsetTofocus = weightedFocusScoreSum / sumOfPeakScores;
            }

            // LED1 is left off whatever its state was before the call.
            Channel.Led1On = false;
            // The offset is relative to initialFocus, so adding it to ZAxisOffsetMm makes later
            // captures aim at the best-scoring Z.
            FocusSettings.ZAxisOffsetMm += offsetTofocus;

            await SetStageFocusAsync(initialPosition);
        }

        // Captures a frame, depending on the current state of Channel.Led1On/Channel.Led2On
        // and FluorescenceChannelSelection.
        // NOTE: The state of the LED's are not changed by this method.
        private async Task<FluorescenceFrame> CaptureFrameAsync(FluorescenceChannelSelection channels)
        {
            // The LED states are saved here and written back at the end, so the caller's
            // configuration survives the switching needed to light one channel at a time.
            bool tmpLed1On = Channel.Led1On;
            bool tmpLed2On = Channel.Led2On;

            // Do no overwrite the user's current configuration when capturing images.
            FluorescenceFrame frame = new FluorescenceFrame();
            if (channels == FluorescenceChannelSelection.A ||
                    channels == FluorescenceChannelSelection.Both)
            {
                // Channel A is lit by LED1 with LED2 off. With AutoLedOn, LED1 is forced on;
                // otherwise it keeps the caller's setting.
                Channel.Led1On = Channel.AutoLedOn ? true : tmpLed1On;
                Channel.Led2On = false;
                // Give some time for the LED to illuminate..
                await Task.Delay(LedToCaptureDelayMs);

                // The blocking camera call runs on the thread pool so the awaiting caller's thread
                // isn't held.
                frame.ChannelA = await Task.Run(() => Channel.GetCameraImage());
            }
            if (channels == FluorescenceChannelSelection.B ||
                        channels == FluorescenceChannelSelection.Both)
            {
                // Channel B is lit by LED2 with LED1 off, and it is captured without the settle
                // delay used for A.
                Channel.Led1On = false;
                Channel.Led2On = Channel.AutoLedOn ? true : tmpLed2On;

                frame.ChannelB = await Task.Run(() => Channel.GetCameraImage());
            }

            // There is one timestamp, taken after both captures, so with Both it marks the end of
            // the B capture.
            frame.CapturedAt = DateTime.Now;


            Channel.Led1On = tmpLed1On;
            Channel.Led2On = tmpLed2On;

            return frame;
        }


        /// <summary>
        /// Changes only Z; X and Y are read from the current position and sent back unchanged.
        /// </summary>
        private async Task SetStageFocusAsync(double focus)
        {
            StagePosition position = mStage.CurrentPosition;
            await mStage.GotoAsync(new StagePosition(position.X, position.Y, focus));
        }

        /// <summary>
        /// Scores sharpness by summing the products of horizontally adjacent pixels and subtracting
        /// the products of pixels two apart. Sharp detail makes neighbours correlate more than
        /// pixels further apart, so the difference grows as focus improves. Rows are read at a
        /// stride of Width bytes, the last two columns are never used as the left pixel, and the
        /// sums accumulate in int.
        /// </summary>
        private unsafe int GetFocusScore(ImageData flsChannel)
        {
            int score, penality;
            score = penality = 0;

            byte* imagePointer = (byte*)flsChannel.Data.ToPointer();

            for (int i = 0; i < flsChannel.Height; ++i)
            {
                for (int j = 0; j < flsChannel.Width - 2; ++j)
                {
                    score += (imagePointer[i * flsChannel.Width + j] * imagePointer[i * flsChannel.Width + j + 1]);
                    penality += (imagePointer[i * flsChannel.Width + j] * imagePointer[i * flsChannel.Width + j + 2]);
                }
            }

            return (score - penality);
        }
    }
}
