/*
 * Binds edit fields to a PatternTakeSetup, writing each change straight into the model and
 * clamping negative numbers to zero. The interval is kept as a typed number plus a unit, and the
 * model's TimeSpan is recomputed whenever either of them changes. Time plan changes raise every
 * property, while other settings raise only their own. Pattern is the model's own list, so code
 * that changes it calls NotifyPatternChanged.
 */
using System;
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// Edits a pattern take setup: duration in hours, interval in IntervalUnit, fluorescence
    /// frequencies and positions per well. Every change is written to the model at once.
    /// </summary>
    public class VMPatternTakeSetup : VMBase, IVMTakeSetup
    {
        /// <summary>
        /// The number as typed, kept apart from Model.Interval so that changing the unit needs no
        /// conversion.
        /// </summary>
        private double mInputInterval;
        private TimeUnit mIntervalUnit = TimeUnit.Minutes;

        public PatternTakeSetup Model { get; }
        ITakeSetup IVMTakeSetup.Model => Model;

        public double InputDuration
        {
            get { return Model.Duration.TotalHours; }
            // For example, entering -2 sets a zero duration.
            set { Model.Duration = TimeSpan.FromHours(Math.Max(value, 0)); NotifyTimePlanChanged(); }
        }

        public double InputInterval
        {
            get { return mInputInterval; }
            // For example, 90 with Minutes gives an interval of 1 h 30 min.
            set { mInputInterval = Math.Max(value, 0); Model.Interval = ToTimeSpan(mInputInterval, mIntervalUnit); NotifyTimePlanChanged(); }
        }

        /// <summary>
        /// Changing the unit keeps the number, so 12 minutes become 12 hours.
        /// </summary>
        public TimeUnit IntervalUnit
        {
            get { return mIntervalUnit; }
            set { mIntervalUnit = value; Model.Interval = ToTimeSpan(mInputInterval, mIntervalUnit); NotifyTimePlanChanged(); }
        }

        /// <summary>
        /// ToTimeSpan treats any value other than Seconds, Hours and Days as minutes.
        /// </summary>
        public IEnumerable<TimeUnit> IntervalUnits => (TimeUnit[])Enum.GetValues(typeof(TimeUnit));

        public TimeSpan Duration => Model.Duration;
        public TimeSpan Interval => Model.Interval;

        public bool InstantCapture
        {
            get { return Model.InstantCapture; }
            set { Model.InstantCapture = value; NotifyTimePlanChanged(); }
        }

        public int FlsAFrequency
        {
            get { return Model.FlsAFrequency; }
            set { Model.FlsAFrequency = Math.Max(value, 0); NotifyPropertyChanged(); }
        }

        public int FlsBFrequency
        {
            get { return Model.FlsBFrequency; }
            set { Model.FlsBFrequency = Math.Max(value, 0); NotifyPropertyChanged(); }
        }

        public bool FlsAutoFocus
        {
            get { return Model.FlsAutoFocus; }
            set { Model.FlsAutoFocus = value; NotifyPropertyChanged(); }
        }

        public bool HolographicCapture
        {
            get { return Model.HolographicCapture; }
            set { Model.HolographicCapture = value; NotifyPropertyChanged(); }
        }

        public int NumCapturePositionsPerWell
        {
            get { return Model.NumCapturePositionsPerWell; }
            set { Model.NumCapturePositionsPerWell = Math.Max(value, 0); NotifyPropertyChanged(); }
        }

        /// <summary>
        /// This is the same list instance as the model's, so changes to it go straight into the
        /// model.
        /// </summary>
        public List<FramePosition> Pattern => Model.Pattern;

        public int NumberOfPositions => Model.Pattern.Count;

        public int NumberOfBatches => Model.NumberOfBatches;

        /// <summary>
        /// The interval is shown in hours when it is a whole number of hours, else in minutes.
        /// </summary>
        public VMPatternTakeSetup(PatternTakeSetup model)
        {
            Model = model;
            // Examples: a 2 h interval opens as 2 in Hours. A 90 min interval (1.5 h, not a whole
            // number) opens as 90 in Minutes. A zero interval opens as 0 in Minutes.
            if (model.Interval > TimeSpan.Zero && model.Interval.TotalHours == Math.Floor(model.Interval.TotalHours))
            {
                mIntervalUnit = TimeUnit.Hours;
            }
            mInputInterval = FromTimeSpan(model.Interval, mIntervalUnit);
        }

        public void NotifyPatternChanged()
        {
            NotifyPropertyChanged(nameof(Pattern));
            NotifyPropertyChanged(nameof(NumberOfPositions));
        }

        private void NotifyTimePlanChanged()
        {
            // Every property is raised, so values the model derives from the time plan, such as
            // NumberOfBatches, are read again.
            NotifyAllPropertiesChanged();
        }

        private static TimeSpan ToTimeSpan(double value, TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Seconds: return TimeSpan.FromSeconds(value);
                case TimeUnit.Hours: return TimeSpan.FromHours(value);
                case TimeUnit.Days: return TimeSpan.FromDays(value);
                // The default covers Minutes and any other unit.
                default: return TimeSpan.FromMinutes(value);
            }
        }

        private static double FromTimeSpan(TimeSpan value, TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Seconds: return value.TotalSeconds;
                case TimeUnit.Hours: return value.TotalHours;
                case TimeUnit.Days: return value.TotalDays;
                default: return value.TotalMinutes;
            }
        }
    }
}
