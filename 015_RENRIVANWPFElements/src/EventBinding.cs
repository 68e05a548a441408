using System.Windows;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// One entry of an EventBindingCollection. It is a Freezable so the collection can hold it.
    /// </summary>
    public class EventBinding : Freezable
    {
        protected override Freezable CreateInstanceCore()
        {
            return new EventBinding();
        }
    }
}
