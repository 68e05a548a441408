namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// A named group of wells that got the same treatment.
    /// </summary>
    public class Treatment : ConditionsAndDoses.WellListBase
    {
        public string Title { get; set; }

        public Treatment Copy()
        {
            var copy = new Treatment { Title = Title };
            CopyWellsTo(copy);
            return copy;
        }
    }
}
