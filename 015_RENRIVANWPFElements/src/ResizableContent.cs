/*
 * A ContentControl whose static constructor keys its default style to its own type, so a theme
 * style supplies its look.
 */
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.WPFElements
{
    public class ResizableContent : ContentControl
    {
        static ResizableContent()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ResizableContent), new FrameworkPropertyMetadata(typeof(ResizableContent)));
        }
    }
}
