/*
 * A list item that delays selection on a plain left press over an already selected item until the
 * button is released, so dragging keeps the current selection. Modified clicks and presses on
 * unselected items go through at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.WPFElements
{
    public class DragDropListViewItem : ListViewItem
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            var listViewItem = VisualUtils.FindVisualAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

            if (listViewItem != null)
            {
                if (!listViewItem.IsSelected || Keyboard.Modifiers != ModifierKeys.None)
                {
                    base.OnMouseLeftButtonDown(e);
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            var listViewItem = VisualUtils.FindVisualAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

            if (listViewItem != null && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The release is passed to the base press handler, which applies the plain click
                // selection.
                base.OnMouseLeftButtonDown(e);
            }
        }
    }
}
