/*
 * Wraps one diagnostic reading for the quality bar. The band bounds are copied once from the
 * limits in the constructor. The good, warning and bad flags are evaluated by the limits object on
 * each read. Setting Value raises change notifications for all three flags, but only when the
 * value really changed.
 */
using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard
{
    /// <summary>
    /// A diagnostic value with its scale and the bounds of its bad, warning and good bands, as the
    /// quality bar shows it.
    /// </summary>
    public class VMQualityValue : VMBase
    {
        private double mValue;

        public string Title { get; }
        public double Minimum { get; }
        public double Maximum { get; }
        public double BadLow { get; }
        public double WarnLow { get; }
        public double WarnHigh { get; }
        public double BadHigh { get; }

        public double Value
        {
            get { return mValue; }
            set { if (SetProperty(ref mValue, value)) { NotifyPropertyChanged(nameof(IsGood)); NotifyPropertyChanged(nameof(IsWarn)); NotifyPropertyChanged(nameof(IsBad)); } }
        }

        public bool IsGood => mLimits.IsGood(Value);
        public bool IsWarn => mLimits.IsWarn(Value);
        public bool IsBad => mLimits.IsBad(Value);

        /// <summary>
        /// Kept for the flag checks, which go through its methods rather than through the copied
        /// bounds.
        /// </summary>
        private readonly M4Calibrator.DiagnosticValueLimits mLimits;

        public VMQualityValue(string title, M4Calibrator.DiagnosticValueLimits limits)
        {
            Title = title;
            mLimits = limits;
            Minimum = limits.Minimum;
            Maximum = limits.Maximum;
            BadLow = limits.BadLow;
            WarnLow = limits.WarnLow;
            WarnHigh = limits.WarnHigh;
            BadHigh = limits.BadHigh;
        }
    }
}
