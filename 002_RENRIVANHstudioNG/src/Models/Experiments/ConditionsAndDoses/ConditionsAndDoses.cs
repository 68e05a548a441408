using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses
{
    /// <summary>
    /// The dose-response setup of an experiment: controls, and conditions given in doses, each
    /// group on its own wells.
    /// </summary>
    public class ConditionsAndDoses
    {
        public List<Control> Controls { get; } = new List<Control>();
        public List<Condition> Conditions { get; } = new List<Condition>();

        public bool IsEmpty
        {
            get { return !Controls.Any() && !Conditions.Any(); }
        }

        public void Clear()
        {
            Controls.Clear();
            Conditions.Clear();
        }

        /// <summary>
        /// Throws when a condition has no control or no doses, when its control is not part of
        /// this setup, or when a well belongs to more than one group.
        /// </summary>
        public void Validate()
        {
            foreach (var condition in Conditions)
            {
                if (condition.Control == null || !Controls.Contains(condition.Control))
                {
                    throw new InvalidOperationException($"Condition \"{condition.Title}\" has no control");
                }
                if (!condition.Doses.Any())
                {
                    throw new InvalidOperationException($"Condition \"{condition.Title}\" has no doses");
                }
            }

            var wellIDs = Controls.SelectMany(c => c.WellIDs)
                .Concat(Conditions.SelectMany(c => c.Doses).SelectMany(d => d.WellIDs)).ToList();
            if (wellIDs.Distinct().Count() != wellIDs.Count)
            {
                throw new InvalidOperationException("A well is used by more than one control or dose");
            }
        }

        /// <summary>
        /// One treatment per control and one per dose, in that order, with the group's wells and
        /// hue. Example: control "Control" and condition "X" [mM] with doses 1 and 10 give
        /// "Control", "X 1 mM" and "X 10 mM".
        /// </summary>
        public IEnumerable<Treatment> GenerateTreatments()
        {
            foreach (var control in Controls)
            {
                var treatment = new Treatment { Title = control.Name, Hue = control.Hue };
                treatment.WellIDs.AddRange(control.WellIDs);
                yield return treatment;
            }

            foreach (var condition in Conditions)
            {
                foreach (var dose in condition.Doses.OrderBy(d => d.DoseValue))
                {
                    string unit = string.IsNullOrEmpty(condition.Unit) ? "" : " " + condition.Unit;
                    var treatment = new Treatment { Title = condition.Title + " " + dose.DoseValue + unit, Hue = condition.Hue };
                    treatment.WellIDs.AddRange(dose.WellIDs);
                    yield return treatment;
                }
            }
        }

        /// <summary>
        /// A deep copy; the copied conditions refer to the copied controls.
        /// </summary>
        public ConditionsAndDoses Copy()
        {
            var copy = new ConditionsAndDoses();
            var controls = new Dictionary<Control, Control>();
            foreach (var control in Controls)
            {
                controls[control] = control.Copy();
                copy.Controls.Add(controls[control]);
            }
            foreach (var condition in Conditions)
            {
                var c = new Condition { Title = condition.Title, Unit = condition.Unit, Hue = condition.Hue };
                c.Control = condition.Control != null && controls.ContainsKey(condition.Control) ? controls[condition.Control] : null;
                condition.Doses.ForEach(d => c.AddDose(d.Copy()));
                copy.Conditions.Add(c);
            }
            return copy;
        }

        internal void AttachTo(Experiment experiment)
        {
            Controls.ForEach(c => c.Experiment = experiment);
            foreach (var condition in Conditions)
            {
                foreach (var dose in condition.Doses)
                {
                    dose.Condition = condition;
                    dose.Experiment = experiment;
                }
            }
        }
    }
}
