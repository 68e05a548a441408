using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Framework.IdentifyCells
{
    /// <summary>
    /// Template selector for the identify cells debug settings
    /// </summary>
    public class IdentifyCellsDebugSettingTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// When overridden in a derived class, returns a System.Windows.DataTemplate based on custom logic.
        /// </summary>
        /// <param name="item">The data object for which to select the template.</param>
        /// <param name="container">The data-bound object.</param>
        /// <returns>
        /// Returns a System.Windows.DataTemplate or null. The default value is null.
        /// </returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Templates are looked up from the container, so their keys must match resources
            // reachable from it; FindResource throws if a key is missing.
            var elem = container as FrameworkElement;
            if (elem != null && item != null && item is VMIdentifyCellsDebugView.VMSetting)
            {
                if (item is VMIdentifyCellsDebugView.VMSettingGeneral)
                {
                    return elem.FindResource("settingGeneralTemplate") as DataTemplate;
                }
                else if (item is VMIdentifyCellsDebugView.VMSettingBool)
                {
                    return elem.FindResource("settingBoolTemplate") as DataTemplate;
                }
            }

            // Any other item, or a container that is not a FrameworkElement, falls back to the
            // default item template.
            return null;
        }
    }
}
