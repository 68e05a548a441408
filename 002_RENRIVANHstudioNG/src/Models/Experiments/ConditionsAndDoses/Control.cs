namespace RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses
{
    /// <summary>
    /// The untreated reference wells that one or more conditions are compared with.
    /// </summary>
    public class Control : WellListBase
    {
        public string Name { get; set; }

        public Control Copy()
        {
            var copy = new Control { Name = Name };
            CopyWellsTo(copy);
            return copy;
        }
    }
}
