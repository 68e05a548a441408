/*
 * A freezable list of EventBinding items that also records an owning DependencyObject.
 */
using System.Windows;

namespace RENRIVAN.WPFElements
{
    public class EventBindingCollection : FreezableCollection<EventBinding>
    {
        public DependencyObject Owner { get; set; }
    }
}
