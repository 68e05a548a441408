/*
 * Turns a ConditionsAndDoses model into observable lists of control and condition view models,
 * with wells resolved against a vessel, and ToModel builds a new model from them. The constructor
 * creates the controls first and maps each model control to its view model, so every condition
 * points at the same VMControl instance that Controls holds. ToModel does the same with a reverse
 * map. Models store only well IDs, while the view models hold the vessel's VMWell objects. Because
 * of this, IDs the vessel lacks are dropped on load, and with no vessel every well list starts
 * empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// An editable copy of a conditions and doses setup on a vessel. ToModel builds the model
    /// back from it.
    /// </summary>
    public class VMConditionsAndDoses : VMBase
    {
        /// <summary>
        /// These units are offered even when no condition uses them.
        /// </summary>
        private static readonly string[] DefaultUnits = { "nM", "µM", "mM", "M", "ng/ml", "µg/ml", "mg/ml", "%" };

        public ObservableCollection<VMControl> Controls { get; } = new ObservableCollection<VMControl>();
        public ObservableCollection<VMCondition> Conditions { get; } = new ObservableCollection<VMCondition>();

        /// <summary>
        /// Units offered for conditions: the usual ones and those already in use.
        /// </summary>
        public List<string> UnitList { get; }

        public bool HasConditions => Conditions.Any();
        public bool IsEmpty => !Controls.Any() && !Conditions.Any();

        public VMConditionsAndDoses(ConditionsAndDoses model, VMVesselConfiguration vessel)
        {
            // Lets each condition's Control reference be turned into the VMControl built here. A
            // condition whose control is not in model.Controls gets null.
            var controls = new Dictionary<Control, VMControl>();
            foreach (var control in model.Controls)
            {
                var vmControl = new VMControl { Name = control.Name, WellHue = control.Hue };
                AddWells(vmControl.Wells, control.WellIDs, vessel);
                controls[control] = vmControl;
                Controls.Add(vmControl);
            }
            foreach (var condition in model.Conditions)
            {
                var vmCondition = new VMCondition(condition)
                {
                    Title = condition.Title,
                    Unit = condition.Unit,
                    WellHue = condition.Hue,
                    Control = condition.Control != null && controls.ContainsKey(condition.Control) ? controls[condition.Control] : null
                };
                foreach (var dose in condition.Doses)
                {
                    // Each dose keeps a link back to its condition, which VMDose uses for its
                    // colour.
                    var vmDose = new VMDose(dose, vmCondition);
                    AddWells(vmDose.Wells, dose.WellIDs, vessel);
                    vmCondition.Doses.Add(vmDose);
                }
                Conditions.Add(vmCondition);
            }
            // Union keeps the defaults first and drops duplicates, and null or empty units are
            // skipped. Example: if conditions use "µM" and "U/ml", the list is the eight defaults
            // followed by "U/ml".
            UnitList = DefaultUnits.Union(model.Conditions.Select(c => c.Unit).Where(u => !string.IsNullOrEmpty(u))).ToList();

            // The handlers are attached after the lists are filled, so the adds made while loading
            // raise no notifications.
            Controls.CollectionChanged += (s, e) => NotifyPropertyChanged(nameof(IsEmpty));
            Conditions.CollectionChanged += (s, e) => { NotifyPropertyChanged(nameof(HasConditions)); NotifyPropertyChanged(nameof(IsEmpty)); };
        }

        /// <summary>
        /// Each Clear raises CollectionChanged, so HasConditions and IsEmpty update through the
        /// handlers.
        /// </summary>
        public void Clear()
        {
            Conditions.Clear();
            Controls.Clear();
        }

        /// <summary>
        /// A new model of the current state; a condition whose control was removed gets none.
        /// </summary>
        public ConditionsAndDoses ToModel()
        {
            var model = new ConditionsAndDoses();
            // A condition whose VMControl was removed from Controls is not in this map, so its
            // model condition gets no control.
            var controls = new Dictionary<VMControl, Control>();
            foreach (var vmControl in Controls)
            {
                var control = new Control { Name = vmControl.Name, Hue = vmControl.WellHue };
                control.WellIDs.AddRange(vmControl.Wells.Select(w => w.ID));
                controls[vmControl] = control;
                model.Controls.Add(control);
            }
            foreach (var vmCondition in Conditions)
            {
                var condition = new Condition
                {
                    Title = vmCondition.Title,
                    Unit = vmCondition.Unit,
                    Hue = vmCondition.WellHue,
                    Control = vmCondition.Control != null && controls.ContainsKey(vmCondition.Control) ? controls[vmCondition.Control] : null
                };
                foreach (var vmDose in vmCondition.Doses)
                {
                    // Every dose takes the condition's hue, so all doses of a condition share one
                    // colour.
                    var dose = new Dose { DoseValue = vmDose.Value, Hue = vmCondition.WellHue };
                    dose.WellIDs.AddRange(vmDose.Wells.Select(w => w.ID));
                    condition.AddDose(dose);
                }
                model.Conditions.Add(condition);
            }
            return model;
        }

        /// <summary>
        /// With a null vessel the target is left untouched, so no wells are added.
        /// </summary>
        private static void AddWells(ICollection<VMWell> target, IEnumerable<int> ids, VMVesselConfiguration vessel)
        {
            if (vessel == null)
            {
                return;
            }
            foreach (var well in vessel.GetWells(ids))
            {
                target.Add(well);
            }
        }
    }
}
