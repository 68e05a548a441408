using System.Collections.Generic;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses
{
    /// <summary>
    /// A substance given in several doses, each to its own wells, and compared with one control.
    /// </summary>
    public class Condition
    {
        public string Title { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// Hue on the 0–240 scale of HSLColor.
        /// </summary>
        public double Hue { get; set; }

        public System.Windows.Media.Color Color
        {
            get { return new HSLColor(Hue, 200, 130).ToColor(); }
        }

        public Control Control { get; set; }

        public List<Dose> Doses { get; } = new List<Dose>();

        public void AddDose(Dose dose)
        {
            dose.Condition = this;
            Doses.Add(dose);
        }
    }
}
