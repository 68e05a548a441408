/*
 * Wraps a Treatment model and writes title and hue straight into it. It mirrors the model's wells:
 * they are resolved from the vessel once, and every later change to Wells rewrites the model's
 * WellIDs in Wells order.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// A treatment and its wells as shown and edited in a treatment setup. Changes are written to
    /// the model right away.
    /// </summary>
    public class VMTreatment : VMBase
    {
        private bool mIsHighlighted;

        public Treatment Model { get; }

        public string Title
        {
            get { return Model.Title; }
            set { Model.Title = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Hue on the 0–240 scale of HSLColor.
        /// </summary>
        public double WellHue
        {
            get { return Model.Hue; }
            // Color is derived from the hue, so it is raised along with it.
            set { Model.Hue = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(Color)); }
        }

        public Color Color => new HSLColor(WellHue, 200, 130).ToColor();

        public ObservableCollection<VMWell> Wells { get; } = new ObservableCollection<VMWell>();

        public bool IsHighlighted
        {
            get { return mIsHighlighted; }
            set { SetProperty(ref mIsHighlighted, value); }
        }

        public VMTreatment(Treatment model, VMVesselConfiguration vessel)
        {
            Model = model;
            // Without a vessel, Wells starts empty while the model keeps its IDs until Wells
            // changes.
            if (vessel != null)
            {
                foreach (var well in vessel.GetWells(model.WellIDs))
                {
                    Wells.Add(well);
                }
            }
            // Attached after the initial fill, so loading does not rewrite the model. Any later
            // change replaces all the IDs, which drops those the vessel lacked.
            Wells.CollectionChanged += (s, e) =>
            {
                Model.WellIDs.Clear();
                Model.WellIDs.AddRange(Wells.Select(w => w.ID));
            };
        }
    }
}
