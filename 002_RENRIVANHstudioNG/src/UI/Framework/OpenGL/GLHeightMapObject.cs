/*
 * Holds the state that height-map renderers share: the source image, the optional overlay image
 * with its alpha, the palette, the colour range, the height scale, and dirty flags that subclasses
 * read in Prepare. Each setter raises only the flags whose output depends on its value:
 * HeightScale dirties heights and normals, while palette and colour range dirty colours. The
 * unmanaged buffer pointers live here and are freed in PerformDispose. A static factory checks the
 * pixel format and picks a grid or basic subclass.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL
{
    public abstract class GLHeightMapObject : GLObject
    {
        protected IImageSource mImage;
        protected IImageSource mFlsImage;
        /// <summary>
        /// Colours default to a 256-step greyscale palette.
        /// </summary>
        protected BitmapPalette mPalette = BitmapPalettes.Gray256;
        protected float mColorRangeMin = 0;
        protected float mColorRangeMax = 1;
        protected double mHeightScale = 1.0;
        /// <summary>
        /// Every flag starts true, so the first Prepare builds the whole mesh.
        /// </summary>
        protected bool mCalcPlaneCoords = true;
        protected bool mCalcHeight = true;
        protected bool mCalcColor = true;
        protected bool mCalcNormals = true;

        protected System.IntPtr mVertices;
        protected System.IntPtr mVerticeColors;
        protected System.IntPtr mNormals;
        protected System.IntPtr mIndices;
        /// <summary>
        /// The mesh size equals the image size in pixels, so there is one vertex per pixel.
        /// </summary>
        protected int mMeshWidth;
        protected int mMeshHeight;
        protected int mFlshWidth;
        protected int mFlsHeight;
        protected int mFlsAlpha;

        public BitmapPalette Palette
        {
            set
            {
                // Unlike the other setters, this one marks colours dirty even when the same
                // palette is assigned again.
                mPalette = value;
                mCalcColor = true;
            }
        }

        public float ColorRangeMin
        {
            set
            {
                if (value != mColorRangeMin)
                {
                    mColorRangeMin = value;
                    mCalcColor = true;
                }
            }
        }

        public float ColorRangeMax
        {
            set
            {
                if (value != mColorRangeMax)
                {
                    mColorRangeMax = value;
                    mCalcColor = true;
                }
            }
        }

        public double HeightScale
        {
            get { return mHeightScale; }
            set
            {
                if (value != mHeightScale)
                {
                    mHeightScale = value;
                    mCalcHeight = true;
                    mCalcNormals = true;
                }
            }
        }

        public GLHeightMapObject(IImageSource image, IImageSource flsImage = null, int flsAlpha = 0)
        {
            mImage = image;
            mMeshHeight = image.Height;
            mMeshWidth = image.Width;
            mFlsImage = flsImage;
            mFlsAlpha = flsAlpha;
            if (flsImage != null)
            {
                mFlsHeight = flsImage.Height;
                mFlshWidth = flsImage.Width;
            }
        }

        protected override void PerformDispose(bool disposing)
        {
            base.PerformDispose(disposing);
            // FreeHGlobal does nothing for IntPtr.Zero, and each pointer is zeroed after freeing,
            // so a second dispose, or an object whose buffers were never allocated, frees nothing
            // twice.
            Marshal.FreeHGlobal(mVertices);
            mVertices = System.IntPtr.Zero;
            Marshal.FreeHGlobal(mVerticeColors);
            mVerticeColors = System.IntPtr.Zero;
            Marshal.FreeHGlobal(mNormals);
            mNormals = System.IntPtr.Zero;
            Marshal.FreeHGlobal(mIndices);
            mIndices = System.IntPtr.Zero;
        }

        public static GLHeightMapObject CreateFromImage(IImageSource image, IImageSource flsImage, int flsAlpha)
        {
            // Only single-channel 32-bit float images are accepted as height data.
            if (image.Format != PixelFormats.Gray32Float)
            {
                throw new System.NotSupportedException("Pixel format not supported");
            }

            // A 2048×512 image that supports splitting goes to the grid object, which receives
            // neither the overlay image nor its alpha; large images that cannot split fall through
            // to the basic object.
            if (image.Width > 1024 || image.Height > 1024)
            {
                if (image.SupportsSplit)
                {
                    return new GLHeightMapGridObject(image);
                }
            }

            return new GLHeightMapBasicObject(image, flsImage, flsAlpha);
        }
    }
}
