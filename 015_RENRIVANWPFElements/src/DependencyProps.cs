using System.Windows;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Helpers over dependency property values.
    /// </summary>
    public static class DependencyProps
    {
        /// <summary>
        /// True when the property has a value other than its default, whether set locally, by a
        /// style, a trigger, a binding or inheritance.
        /// </summary>
        public static bool IsSet(DependencyProperty property, DependencyObject obj)
        {
            return DependencyPropertyHelper.GetValueSource(obj, property).BaseValueSource != BaseValueSource.Default;
        }
    }
}
