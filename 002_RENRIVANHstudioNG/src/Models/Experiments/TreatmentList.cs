/*
 * Keeps an experiment's treatments in the order they were added, and keeps each treatment's
 * Experiment pointing at the list's experiment. AddTreatment sets it as a treatment joins, Copy
 * builds copies tied to another experiment, and AttachTo moves the list and every treatment in it
 * to a new experiment.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// The treatments of an experiment, in setup order.
    /// </summary>
    public class TreatmentList
    {
        public Experiment Experiment { get; private set; }

        public List<Treatment> Treatments { get; } = new List<Treatment>();

        public bool IsEmpty
        {
            get { return !Treatments.Any(); }
        }

        public TreatmentList(Experiment experiment)
        {
            Experiment = experiment;
        }

        public void AddTreatment(Treatment treatment)
        {
            treatment.Experiment = Experiment;
            Treatments.Add(treatment);
        }

        public void Clear()
        {
            Treatments.Clear();
        }

        public TreatmentList Copy(Experiment experiment)
        {
            var copy = new TreatmentList(experiment);
            // Going through AddTreatment sets each copied treatment's Experiment to the new one,
            // while the originals keep theirs.
            Treatments.ForEach(t => copy.AddTreatment(t.Copy()));
            return copy;
        }

        internal void AttachTo(Experiment experiment)
        {
            Experiment = experiment;
            Treatments.ForEach(t => t.Experiment = experiment);
        }
    }
}
