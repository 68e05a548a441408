using System.Collections.Generic;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;
using System.Linq;
using System;
using System.Collections;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    ///     A timeline, consisting of continuous <see cref="Timepoint" />s.
    /// </summary>
    public class Timeline : IEnumerable<Timepoint>
    {
        /// <summary>
        /// Left unset by the parameterless constructor until the first Update.
        /// </summary>
        private Timepoint mOldest;
        private Timepoint mNewest;

        /// <summary>
        ///     All <see cref="Timepoint" />s of this <see cref="Timeline" />, ordered by their index.
        /// </summary>
        public List<Timepoint> TimePoints { get; }

        /// <summary>
        ///     Gets the first <see cref="Timepoint" />.
        /// </summary>
        public Timepoint Oldest { get { return mOldest; } }

        /// <summary>
        ///     Gets the last <see cref="Timepoint" />.
        /// </summary>
        public Timepoint Newest { get { return mNewest; } }

        /// <summary>
        ///     Gets the duration between the first and last <see cref="Timepoint" />.
        /// </summary>
        public TimeSpan Duration { get { return mNewest.Time - mOldest.Time; } }

        /// <summary>
        ///     Returns true, if the time <see cref="Duration" /> is greater than zero.
        /// </summary>
        public bool HasDuration { get { return Duration > TimeSpan.Zero; } }

        /// <summary>
        ///     Gets the number of timepoints in this <see cref="Timeline" />.
        /// </summary>
        public int Count { get { return TimePoints.Count; } }

        /// <summary>
        ///     Setup a new empty <see cref="Timeline" />.
        /// </summary>
        public Timeline()
        {
            TimePoints = new List<Timepoint>();
        }

        /// <summary>
        ///     Setup a new <see cref="Timeline" /> from a list of <see cref="Timepoint" />s.
        /// </summary>
        /// <param name="timepoints">List of timepoints in any order, to be setup as <see cref="Timeline" />.</param>
        public Timeline(IEnumerable<Timepoint> timepoints)
        {
            // An empty sequence is rejected so Oldest and Newest are always set. Empty timelines
            // come from the parameterless constructor.
            if (!timepoints.Any())
            {
                throw new ArgumentException();
            }

            // Keeps the input order; only Oldest and Newest are chosen by Index.
            TimePoints = new List<Timepoint>(timepoints);
            mOldest = TimePoints.MinBy(p => p.Index);
            mNewest = TimePoints.MaxBy(p => p.Index);
        }

        public IEnumerator<Timepoint> GetEnumerator()
        {
            return TimePoints.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Adds the frame's timepoint at its index position. An index already present is left
        /// unchanged, and the new time is dropped.
        /// </summary>
        public void Update(ExperimentFrame frame)
        {
            Timepoint tp = new Timepoint()
            {
                Index = frame.TimeIndex,
                Time = frame.Frame.CreateDateTime
            };

            // insert sorted
            int i = 0;
            // Linear scan that relies on TimePoints already being sorted by Index.
            while (i < TimePoints.Count && tp.Index > TimePoints[i].Index)
            {
                ++i;
            }

            if (i < TimePoints.Count)
            {
                if (tp.Index != TimePoints[i].Index)
                {
                    TimePoints.Insert(i, tp);
                }
            }
            else
            {
                TimePoints.Add(tp);
            }

            // Recomputed over the whole list on each call.
            mOldest = TimePoints.MinBy(p => p.Index);
            mNewest = TimePoints.MaxBy(p => p.Index);
        }

        public static Timeline CreateFromFrames(IEnumerable<ExperimentFrame> frames)
        {
            if (!frames.Any())
            {
                return new Timeline();
            }

            // OrderBy is stable and Distinct keeps the first occurrence, so for duplicate indices
            // the earliest frame in input order wins.
            return new Timeline(
                frames.OrderBy(f => f.TimeIndex).Distinct(new FrameTimeIndexComparer()).Select(f => new Timepoint()
                {
                    Index = f.TimeIndex,
                    Time = f.Frame.CreateDateTime
                }));
        }

        private class FrameTimeIndexComparer : IEqualityComparer<ExperimentFrame>
        {
            public bool Equals(ExperimentFrame f1, ExperimentFrame f2)
            {
                return f1.TimeIndex == f2.TimeIndex;
            }

            public int GetHashCode(ExperimentFrame f)
            {
                // Hashing by TimeIndex stays consistent with Equals.
                return f.TimeIndex;
            }
        }
    }
}
