using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses
{
    /// <summary>
    /// A coloured group of wells (a control, a dose or a treatment). Wells are kept as IDs and
    /// resolved through the owning experiment's vessel configuration.
    /// </summary>
    public abstract class WellListBase
    {
        public List<int> WellIDs { get; } = new List<int>();

        /// <summary>
        /// Hue on the 0–240 scale of HSLColor.
        /// </summary>
        public double Hue { get; set; }

        public Experiment Experiment { get; internal set; }

        public System.Windows.Media.Color Color
        {
            get { return new HSLColor(ColorHue, 200, ColorLuminosity).ToColor(); }
        }

        /// <summary>
        /// Hue and luminosity of Color on the 0–240 scale; a dose takes its condition's hue.
        /// </summary>
        protected virtual double ColorHue => Hue;
        protected virtual double ColorLuminosity => 130;

        public IEnumerable<VesselConfiguration.Well> Wells
        {
            get
            {
                var wells = Experiment?.Vessel?.GetAllWells().ToList() ?? new List<VesselConfiguration.Well>();
                return WellIDs.Select(id => wells.FirstOrDefault(w => w.ID == id)).Where(w => w != null);
            }
        }

        protected void CopyWellsTo(WellListBase target)
        {
            target.WellIDs.Clear();
            target.WellIDs.AddRange(WellIDs);
            target.Hue = Hue;
        }
    }
}
