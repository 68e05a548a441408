using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Replaces the content presenter for the main content control
    /// </summary>
    /// <seealso cref="System.Windows.Controls.DataTemplateSelector" />
    public class MainViewContentTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// When overridden in a derived class, returns a <see cref="T:System.Windows.DataTemplate" /> based
        /// on custom logic.
        /// </summary>
        /// <param name="item">The content.</param>
        /// <param name="container">Tbe container.</param>
        /// <returns>
        ///   Returns a <see cref="T:System.Windows.DataTemplate" /> or null.
        /// </returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Builds a new template on every call. The view is looked up by the exact runtime type
            // of item, so a type not in the map, including a subclass of a mapped view model,
            // throws KeyNotFoundException.
            return (new DataTemplate() {
                DataType = typeof(VMHstudioMainView),
                VisualTree = new FrameworkElementFactory(MainViewModelToView[item.GetType()])
            });
        }

        /// <summary>
        /// Each main view-model type needs an entry here. The base VMHstudioMainView maps to an
        /// empty Grid.
        /// </summary>
        private static Dictionary<Type, Type> MainViewModelToView = new Dictionary<Type, Type>()
        {
            {typeof(VMHstudioMainView),typeof(Grid) },
            {typeof(VMViewImagesMain),typeof(ViewImagesMain) },
            {typeof(VMIdentifyMain), typeof(IdentifyCellsMain) },
            {typeof(VMTrackMain), typeof(TrackMain) },
            {typeof(VMAnalyzeMain), typeof(AnalyzeMain) },
            {typeof(VMWoundHealingMain), typeof(WoundHealingMain) },
            {typeof(VMImageExportMain), typeof(ImageExportMain)},
        };
    }
}
