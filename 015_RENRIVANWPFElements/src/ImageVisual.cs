/*
 * Draws an image centred on the visual's origin through one MatrixTransform object. The inherited
 * TransformMatrix is copied into that object at construction and on each change, so Draw always
 * pushes the current matrix.
 */
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    public class ImageVisual : PanelVisual
    {
        ImageSource mImage;
        MatrixTransform mTransform;

        public ImageVisual(ImageSource image, VisualsPanel panel) : base(panel) 
        {
            mImage = image;
            mTransform = new MatrixTransform(this.TransformMatrix);
        }

        public void Draw()
        {
            using (DrawingContext dv = RenderOpen())
            {
                // For a 200 by 100 image the rect is (-100, -50, 200, 100).
                double width = mImage.Width;
                double height = mImage.Height;

                dv.PushTransform(mTransform);
                //the center point of the image always appears to be the origin.
                dv.DrawImage(mImage, new Rect(-width / 2, -height / 2, width, height));
            }
        }

        public override Rect GetRenderBounds()
        {
            if (mImage != null)
            {
                // This is the same centred rect that Draw uses, in coordinates before the
                // transform.
                return new Rect(-mImage.Width / 2, -mImage.Height / 2, mImage.Width, mImage.Height);
            }
            else
            {
                return base.GetRenderBounds();
            }
        }

        protected override void OnTransformMatrixChanged()
        {
            mTransform.Matrix = TransformMatrix;
        }
    }
}
