using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Searches up and down the visual tree; also usable as extension methods.
    /// </summary>
    public static class VisualUtils
    {
        /// <summary>
        /// The element itself or its nearest ancestor of type T, or null. Content elements such as
        /// a Run, which are not in the visual tree, are left through their logical parent.
        /// </summary>
        public static T FindVisualAnchestor<T>(this DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                element = (element is Visual || element is Visual3D) ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as T;
        }

        /// <summary>
        /// The first descendant of type T, depth first, or null.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            foreach (var child in FindVisualChildren<T>(parent))
            {
                return child;
            }
            return null;
        }

        /// <summary>
        /// Every descendant of type T, depth first; the parent itself is not included.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    yield return (T)child;
                }
                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
