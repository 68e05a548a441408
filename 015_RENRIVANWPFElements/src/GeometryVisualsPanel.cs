/*
 * Keeps the TransformMatrix of each GeometryVisual child equal to the panel's PanZoomMatrix.
 * Setting the property pushes the matrix to all such children through TransformChildren. When
 * children are added, only the new items get it. Any other collection change, such as a remove,
 * replace or reset, reapplies it to every child. Children of other types are skipped.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    public class GeometryVisualsPanel : VisualsPanel
    {
        #region Dependency Properties
        public Matrix PanZoomMatrix
        {
            get => (Matrix)GetValue(PanZoomMatrixProperty);
            set => SetValue(PanZoomMatrixProperty, value);
        }

        public static readonly DependencyProperty PanZoomMatrixProperty = DependencyProperty.Register(
            nameof(PanZoomMatrix), typeof(Matrix), typeof(GeometryVisualsPanel),
            new FrameworkPropertyMetadata(Matrix.Identity, HandlePanZoomMatrixChanged));

        public static void HandlePanZoomMatrixChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // The "as" cast yields null for any other type, and the change is then ignored.
            GeometryVisualsPanel panel = sender as GeometryVisualsPanel;
            if (panel != null)
            {
                panel.TransformChildren();
            }
        }
        #endregion

        #region Events

        public GeometryVisualsPanel() : base()
        {

            this.Children.CollectionChanged += HandleChildrenCollectionChanged;
        }        

        void HandleChildrenCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // NewItems holds only the added items, so children already present are not touched
                // again.
                foreach (GeometryVisual geometry in e.NewItems.OfType<GeometryVisual>())
                {
                    geometry.TransformMatrix = PanZoomMatrix;
                }
            }
            else
            {
                // A reset carries no NewItems, so a full pass is used here for every non-add
                // action.
                TransformChildren();
            }
        }

        void TransformChildren()
        {
            foreach (GeometryVisual geometry in this.Children.OfType<GeometryVisual>())
            {
                geometry.TransformMatrix = PanZoomMatrix;
            }
        }
        #endregion
    }
}
