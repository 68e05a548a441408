using System.Linq;

namespace RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses
{
    /// <summary>
    /// The wells that got one dose of a condition. Shown in the condition's hue, darker for higher
    /// doses.
    /// </summary>
    public class Dose : WellListBase
    {
        public double DoseValue { get; set; }

        public Condition Condition { get; internal set; }

        protected override double ColorHue => Condition?.Hue ?? Hue;

        /// <summary>
        /// Falls from 190 for the lowest dose of the condition to 70 for the highest.
        /// </summary>
        protected override double ColorLuminosity
        {
            get
            {
                var values = Condition?.Doses.Select(d => d.DoseValue).Distinct().OrderBy(v => v).ToList();
                if (values == null || values.Count < 2)
                {
                    return base.ColorLuminosity;
                }
                return 190 - 120.0 * values.IndexOf(DoseValue) / (values.Count - 1);
            }
        }

        public Dose Copy()
        {
            var copy = new Dose { DoseValue = DoseValue };
            CopyWellsTo(copy);
            return copy;
        }
    }
}
