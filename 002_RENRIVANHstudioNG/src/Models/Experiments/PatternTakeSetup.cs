using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Experiments.Sampling;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// A time plan of batches, each capturing the same pattern of positions. A batch is taken
    /// every Interval over Duration; an instant capture takes a single batch.
    /// </summary>
    public class PatternTakeSetup : ITakeSetup
    {
        public TimeSpan Duration { get; set; }
        public TimeSpan Interval { get; set; }
        public bool InstantCapture { get; set; }

        /// <summary>
        /// Fluorescence channel A (B) is captured in every n-th batch, starting with the first;
        /// 0 captures none.
        /// </summary>
        public int FlsAFrequency { get; set; }
        public int FlsBFrequency { get; set; }

        public bool FlsAutoFocus { get; set; }
        public bool HolographicCapture { get; set; } = true;

        public int NumCapturePositionsPerWell { get; set; }

        public List<FramePosition> Pattern { get; private set; } = new List<FramePosition>();

        /// <summary>
        /// Duration 48 h at interval 60 min gives 49 batches; an instant capture or a zero
        /// interval gives 1.
        /// </summary>
        public int NumberOfBatches
        {
            get
            {
                if (InstantCapture || Interval <= TimeSpan.Zero)
                {
                    return 1;
                }
                return (int)(Duration.Ticks / Interval.Ticks) + 1;
            }
        }

        /// <summary>
        /// Start of each batch, counted from the start of the run.
        /// </summary>
        public TimeSpan GetBatchStart(int batchIndex)
        {
            return InstantCapture ? TimeSpan.Zero : TimeSpan.FromTicks(Interval.Ticks * batchIndex);
        }

        public bool CapturesFlsA(int batchIndex)
        {
            return FlsAFrequency > 0 && batchIndex % FlsAFrequency == 0;
        }

        public bool CapturesFlsB(int batchIndex)
        {
            return FlsBFrequency > 0 && batchIndex % FlsBFrequency == 0;
        }

        /// <summary>
        /// Replaces the pattern with NumCapturePositionsPerWell random positions in each well, in
        /// well order. Position IDs count from 1.
        /// </summary>
        public void GeneratePattern(IEnumerable<(int WellID, CaptureRegionProperties Region)> wells, ISampling sampling)
        {
            Pattern.Clear();
            var lists = new List<List<System.Windows.Point>>();
            foreach (var well in wells)
            {
                var points = sampling.GetSamplePositions(well.Region, NumCapturePositionsPerWell, SamplingMethod.SAMPLINGMETHOD_RANDOM);
                lists.Add(points);
                int number = 0;
                foreach (var p in points)
                {
                    Pattern.Add(new FramePosition(Pattern.Count + 1, well.WellID, number++, p.X, p.Y));
                }
            }
            sampling.DisplaySampling(lists);
        }

        /// <summary>
        /// Adds a position to the pattern after the ones already in its well.
        /// </summary>
        public FramePosition AddPosition(int wellID, double offsetX, double offsetY, double offsetZ = 0)
        {
            var position = new FramePosition(Pattern.Any() ? Pattern.Max(p => p.ID) + 1 : 1, wellID,
                Pattern.Count(p => p.WellID == wellID), offsetX, offsetY, offsetZ);
            Pattern.Add(position);
            return position;
        }

        public ITakeSetup Clone()
        {
            var clone = (PatternTakeSetup)MemberwiseClone();
            clone.Pattern = Pattern.Select(p => new FramePosition(p.ID, p.WellID, p.NumberInWell, p.OffsetX, p.OffsetY, p.OffsetZ)).ToList();
            return clone;
        }
    }
}
