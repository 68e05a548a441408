using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// A drawing visual shown in a VisualsPanel, with a transform matrix that derived visuals apply
    /// to what they draw.
    /// </summary>
    public class PanelVisual : DrawingVisual
    {
        protected VisualsPanel mPanel;
        private Matrix mTransformMatrix = Matrix.Identity;

        public PanelVisual(VisualsPanel panel)
        {
            mPanel = panel;
        }

        /// <summary>
        /// Setting an equal matrix does nothing; a new one calls OnTransformMatrixChanged.
        /// </summary>
        public Matrix TransformMatrix
        {
            get { return mTransformMatrix; }
            set
            {
                if (mTransformMatrix != value)
                {
                    mTransformMatrix = value;
                    OnTransformMatrixChanged();
                }
            }
        }

        /// <summary>
        /// The bounds of what the visual draws, before the transform matrix.
        /// </summary>
        public virtual Rect GetRenderBounds()
        {
            return ContentBounds;
        }

        protected virtual void OnTransformMatrixChanged()
        {
        }
    }
}
