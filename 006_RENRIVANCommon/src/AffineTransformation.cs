using System.Drawing.Drawing2D;
using Point = System.Windows.Point;

namespace RENRIVAN.Common
{
    /// <summary>
    /// Scales and rotates an image about its centre, then shifts it. Rotation is in degrees,
    /// positive clockwise in image coordinates (y down).
    /// </summary>
    public class AffineTransformation
    {
        private Point mTranslation;
        private Point mScale;

        /// <summary>
        /// The identity.
        /// </summary>
        public AffineTransformation() : this(new Point(0, 0), new Point(1, 1), 0)
        {
        }

        public AffineTransformation(Point translation, Point scale, float rotation)
        {
            mTranslation = translation;
            mScale = scale;
            Rotation = rotation;
        }

        public float Rotation { get; set; }

        /// <summary>
        /// The matrix for an image of width by height pixels.
        /// </summary>
        public Matrix GetTransformationMatrix(int width, int height)
        {
            var m = new Matrix();
            m.Translate(-width / 2f, -height / 2f, MatrixOrder.Append);
            m.Scale((float)mScale.X, (float)mScale.Y, MatrixOrder.Append);
            m.Rotate(Rotation, MatrixOrder.Append);
            m.Translate(width / 2f + (float)mTranslation.X, height / 2f + (float)mTranslation.Y, MatrixOrder.Append);
            return m;
        }
    }
}
