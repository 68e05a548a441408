/*
 * Estimates migration time. The constructor gives a pre-migration estimate from the record count.
 * Each Start/Stop pair times one batch, and a remaining-time string is reported for a step between
 * 1 and 40. Callers construct, call Start() for the whole database or Start(n) per batch, query
 * RemainingTimeSpanInString while the batch runs, then call Stop. A timed batch above 10000
 * records replaces the default per-record time for later estimates.
 */
using System;

namespace RENRIVAN.Common
{
    public class MigrationTimeEstimater
    {
        public long TotalRecordsNumebr { get; private set; } = 0;
        public long SubRecordsNumebr { get; private set; } = 0;
        public long RemainingRecordsNumebr { get; private set; } = 0;
        public double TimePerStep { get; private set; } = 0;
        public double TimePerRecord { get; private set; } = 0;
        public double EstimatedTimeInSeconds { get; private set; } = 0;
        public string PreMigrationEstimatedTime { get; private set; } = string.Empty;
        public double TimeTakenInSeconds { get; private set; } = 0;
        public TimeSpan TimeTakenInTimeSpan { get; private set; }


        /// <summary>
        /// The two 5-second overheads are added to every estimate, whatever the record count.
        /// </summary>
        private const double mDefaultUnEqualDistributionTime = 5; //Sometimes unknown time for the backup taken for distribution and installation
        private const double mDefaultConnectionTime = 5; //default connection time to calculate to overhead time
        private const double mDefaultTimePerRecord = 0.0006; //Equal to 600us per record in the database
        private const int mDefaultTotalSteps = 40;
        private const long mMinRecordsForRefinement = 10000;
        public MigrationTimeEstimater(long allRecords)
        {
            // Zero records is allowed, with only a console note. A negative count is printed and
            // then thrown.
            if (allRecords >= 0)
            {
                if (allRecords == 0)
                {
                    Console.WriteLine(@"The number of records is 0. This is an empty database; no data is available for copying!");
                }
                mStopwatch = new System.Diagnostics.Stopwatch();
                TotalRecordsNumebr = allRecords;
                TimePerRecord = mDefaultTimePerRecord;
                RemainingRecordsNumebr = allRecords;
                CalculatedPreEstimatedTimeInSecnds(allRecords);
            } else
            {
                string reason = "Not a valid records number!";
                Console.WriteLine(reason);
                throw new ArgumentException(reason);
            }
        }
        private void CalculatedPreEstimatedTimeInSecnds(long allRecords)
        {
            // For 100000 records: 5 + 5 + 100000 × 0.0006 = 70 s, which TimeSpanToString renders
            // as "about 1 minute".
            var timespan = TimeSpan.FromSeconds(mDefaultConnectionTime + mDefaultUnEqualDistributionTime + (allRecords * mDefaultTimePerRecord));
            PreMigrationEstimatedTime = TimeSpanToString(timespan);
        }
        /// <summary>
        /// Takes the batch out of the remaining count, clamped at 0. The batch's overhead plus
        /// record time is spread evenly over the 40 steps.
        /// </summary>
        private void PreparePartialStartEstimatedTime()
        {
            if (RemainingRecordsNumebr > SubRecordsNumebr)
            {
                RemainingRecordsNumebr -= SubRecordsNumebr;
            }
            else
            {
                RemainingRecordsNumebr = 0;
            }
            double nTotalTimeInSecond = mDefaultConnectionTime + mDefaultUnEqualDistributionTime + (SubRecordsNumebr * TimePerRecord);
            TimePerStep = (double)(nTotalTimeInSecond / mDefaultTotalSteps);
        }
        public void Start(long subRecordsNumebr)
        {
            // The stopwatch keeps running until Stop, which resets it so each batch is timed on
            // its own.
            mStopwatch.Start();
            SubRecordsNumebr = subRecordsNumebr;
            PreparePartialStartEstimatedTime();
        }
        
        private void PrepareSingleStartEstimatedTime()
        {
            // Treats the whole database as one batch, so nothing is left over after it.
            SubRecordsNumebr = TotalRecordsNumebr;
            RemainingRecordsNumebr = 0;
            double nTotalTimeInSecond = mDefaultConnectionTime + mDefaultUnEqualDistributionTime + (SubRecordsNumebr * TimePerRecord);
            TimePerStep = (double)(nTotalTimeInSecond / mDefaultTotalSteps);
        }
        public void Start()
        {
            mStopwatch.Start();
            PrepareSingleStartEstimatedTime();
        }
        public void Stop()
        {
            mStopwatch.Stop();
            TimeTakenInSeconds = mStopwatch.Elapsed.TotalSeconds;
            TimeTakenInTimeSpan = mStopwatch.Elapsed;
            mStopwatch.Reset();
            RefineTimeCalculation();
        }
        /// <summary>
        /// The measured time covers the whole batch, overheads included. With 30 s for 50000
        /// records, TimePerRecord becomes 0.0006.
        /// </summary>
        private void RefineTimeCalculation()
        {
            //Ignore if database size is small
            if(SubRecordsNumebr > mMinRecordsForRefinement)
            {
                double inverted_num = 1.0 / SubRecordsNumebr;
                TimePerRecord = (double)(TimeTakenInSeconds * inverted_num);
            }
        }

        public string RemainingTimeSpanInString(int currentStep)
        {
            double totalRemainingTime = 0;
            // Steps outside 1..40 give an empty string rather than an estimate.
            if(currentStep < 1 || currentStep > mDefaultTotalSteps)
            {
                return string.Empty;
            }
            // At step 10 with TimePerStep 1.75 s, the steps left give 30 × 1.75 = 52.5 s. With
            // 20000 records remaining this adds 20000 × 0.0006 = 12 s, for 64.5 s total, shown as
            // "about 1 minute".
            double remainTimeOfSteps = (mDefaultTotalSteps - currentStep) * TimePerStep;
            if(RemainingRecordsNumebr > 0)
            {
                totalRemainingTime = (RemainingRecordsNumebr * TimePerRecord) + remainTimeOfSteps;
            } else
            {
                totalRemainingTime = remainTimeOfSteps;
            }
            var timespan = TimeSpan.FromSeconds(totalRemainingTime);
            return TimeSpanToString(timespan);
        }
        public TimeSpan ConvertSecondsToTimeSpan(double seconds)
        {
            return TimeSpan.FromSeconds(seconds);
        }
        public string TimeSpanToString(TimeSpan ts)
        {
            string timeString = string.Empty;
            // Each unit is rounded separately, so the thresholds below compare rounded whole
            // seconds, minutes and hours.
            int nTotalSeconds = (int)Math.Round(ts.TotalSeconds);
            int nTotalMinutes = (int)Math.Round(ts.TotalMinutes);
            int nTotalHours = (int)Math.Round(ts.TotalHours);
            //
            if (nTotalSeconds <= 60)
            {
                timeString = @"less than one minute";
            } else if (nTotalMinutes <= 2)
            {
                timeString = @"about "+ nTotalMinutes.ToString() + @" minute";
            } else if (nTotalMinutes <= 60)
            {
                timeString = @"about " + nTotalMinutes.ToString() + @" minutes";
            } else
            {
                timeString = @"about " + nTotalHours.ToString() + @" hours";
            }
            return timeString;
        }
        /// <summary>
        /// Created only in the constructor, so Start and Stop rely on construction having
        /// succeeded.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch mStopwatch;
    }
}
