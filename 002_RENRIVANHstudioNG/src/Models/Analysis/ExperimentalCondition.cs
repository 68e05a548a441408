/*
 * Pairs a Condition with an Experiment in one object; the constructor sets both without any null
 * check, and the public setters let either be replaced later.
 */
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    public class ExperimentalCondition
    {
        /// <summary>
        /// Backing field for Condition; the constructor writes it through the property setter.
        /// </summary>
        private Condition mCondition;

        public Condition Condition
        {
            get { return mCondition; }
            set { mCondition = value; }
        }

        public Experiments.Experiment Experiment { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        public ExperimentalCondition(Condition condition, Experiments.Experiment experiment)
        {
            Condition = condition;
            Experiment = experiment;
        }
    }
}
