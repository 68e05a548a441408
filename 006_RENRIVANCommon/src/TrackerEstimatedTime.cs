/*
 * Snapshot of progress timing, built from an average tick duration and the current and total tick
 * counts. It derives average, remaining and total time, and can format a TimeSpan either in a
 * fixed wording or through a caller's function.
 */
using System;

namespace RENRIVAN.Common
{
    public class TrackerEstimatedTime : IEstimatedTime
    {
        private long mAverageTicks;
        private TimeSpan mAverageTime;
        private TimeSpan mTimeLeft;
        private TimeSpan mTotalTime;
        private int mCurrentTick;
        private int mTotalTick;

        /// <summary>
        /// averageTicks is in TimeSpan ticks of 100 ns. TimeTracker passes differences of
        /// ToFileTimeUtc values, which use the same unit.
        /// </summary>
        public TrackerEstimatedTime(long averageTicks, int currentTick, int totalTick)
        {
            mTotalTick = totalTick;
            mCurrentTick = currentTick;
            mAverageTicks = averageTicks;
            CalculateEstimatedTime();
        }
        private void CalculateEstimatedTime()
        {
            // With no average yet or no tick done, as for TimeTracker's initial empty estimate,
            // every time is zero.
            if(mAverageTicks > 0 && mCurrentTick > 0)
            {
                mAverageTime = new TimeSpan(mAverageTicks);
                // With an average of 20,000,000 ticks (2 s) at tick 10 of 40, the time left is 30
                // × 2 = 60 s and the total is 80 s.
                mTimeLeft = new TimeSpan((mTotalTick - mCurrentTick) * mAverageTicks);
                mTotalTime = new TimeSpan(mTotalTick * mAverageTicks);
            } else
            {
                mAverageTime = TimeSpan.Zero;
                mTimeLeft = TimeSpan.Zero; ;
                mTotalTime = TimeSpan.Zero;
            }
        }
        public string DefaultTimeSpanToString(TimeSpan ts)
        {
            string timeString = string.Empty;
            int nTotalSeconds = (int)Math.Round(ts.TotalSeconds);
            int nTotalMinutes = (int)Math.Round(ts.TotalMinutes);
            int nTotalHours = (int)Math.Round(ts.TotalHours);
            //
            if (nTotalSeconds <= 60)
            {
                timeString = @"less than one minute";
            }
            else if (nTotalMinutes <= 60)
            {
                timeString = @"about " + nTotalMinutes.ToString() + @" minutes";
            }
            else
            {
                timeString = @"about " + nTotalHours.ToString() + @" hours";
            }

            return timeString;
        }

        public string CustomTimeSpanToString(Func<TimeSpan, string> func, TimeSpan ts)
        {
            // A null formatter yields an empty string instead of throwing.
            if(func != null)
            {
                return func.Invoke(ts);
            }
            return string.Empty;
        }

        /// <summary>
        /// These setters let callers overwrite the derived values after construction.
        /// </summary>
        public TimeSpan AverageTime
        {
            get { return mAverageTime; }
            set { mAverageTime = value; }
        }

        public TimeSpan TimeLeft
        {
            get { return mTimeLeft; }
            set { mTimeLeft = value; }
        }

        public TimeSpan TotalTime
        {
            get { return mTotalTime; }
            set { mTotalTime = value; }
        }

        public int CurrentTick
        {
            get { return mCurrentTick; }
        }

        public int TotalTick
        {
            get { return mTotalTick; }
        }
    }
}
