/*
 * Builds a height-field mesh from a single-channel float image, colors each vertex through a
 * palette, and draws it as triangle strips from unmanaged buffers. The constructor sizes the mesh
 * to the image and allocates the buffers; the setters only mark which parts are stale, and
 * Calculate reads the image once and rebuilds just those parts. Render draws whatever the buffers
 * hold, so Calculate has to have run first. Normals are built and sent only while Lightning is on.
 */
using System;
using System.Windows.Media.Imaging;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.ImageProcessing.OpenGL;
using RENRIVAN.HstudioNG.Models.Legacy;
using static RENRIVAN.HstudioNG.UI.Functions.Hstudio.GlUtils;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    class GlPaletteMeshObject : GlObject
    {
        private ChannelImage mImage;
        private BitmapPalette mPalette = BitmapPalettes.Gray256;
        private float mColorRangeMin = 0f;
        private float mColorRangeMax = 1.0f;
        private double mHeightScale = 1.0;

        /// <summary>
        /// Unmanaged buffers owned by this object and freed in PerformDispose; vertices and normals
        /// hold one 12-byte Vertice per pixel, colors one 4-byte VerticeColor per pixel.
        /// </summary>
        private IntPtr mVertices;
        private IntPtr mVerticeColors;
        private IntPtr mNormals;
        private IntPtr mIndices;
        private int mMeshWidth;
        private int mMeshHeight;

        /// <summary>
        /// Stale flags set by the constructor and setters and cleared by Calculate as each part is
        /// rebuilt.
        /// </summary>
        private bool mCalcPlaneCoords;
        private bool mCalcHeight;
        private bool mCalcColor;
        private bool mCalcNormals;

        public BitmapPalette Palette
        {
            set
            {
                // Unlike the other setters, this marks colors stale even when the same palette is
                // assigned again.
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
            get => mHeightScale;

            set
            {
                if (value != mHeightScale)
                {
                    // Heights live in the vertex buffer and normals derive from it, so both must
                    // be rebuilt.
                    mHeightScale = value;
                    mCalcHeight = true;
                    mCalcNormals = true;
                }
            }
        }

        public override bool NeedsCalculate
        {
            // Pending normals count only while Lightning is on, so switching Lightning on later
            // makes this true again without any other change.
            get => mCalcPlaneCoords || mCalcHeight || mCalcColor || (mCalcNormals && Lightning);
        }

        public GlPaletteMeshObject(ChannelImage image)
        {
            mCalcPlaneCoords = true;
            mCalcHeight = true;
            mCalcColor = true;
            mCalcNormals = true;

            mImage = image;
            mMeshHeight = image.Height;
            mMeshWidth = image.Width;

            CreateArrays();
        }

        public override void Calculate()
        {
            RENRIVAN.Common.ImageData imageData = null;

            // The image is fetched only for heights or colors; plane coordinates and normals work
            // from the vertex buffer alone.
            if (mCalcHeight || mCalcColor)
            {
                imageData = mImage.GetData();

                // Missing data or any format other than Gray32Float ends the pass before any step,
                // leaving every flag set, so NeedsCalculate stays true and the next call tries
                // again.
                if ((imageData == null) || (imageData.Data == IntPtr.Zero) || (imageData.Format != System.Windows.Media.PixelFormats.Gray32Float))
                {
                    if (imageData != null)
                    {
                        imageData.Dispose();
                    }
                    return;
                }
            }

            if (mCalcPlaneCoords)
            {
                GlSupport.CreateMeshElementPlaneCoords(mMeshWidth, mMeshHeight, mVertices);
                mCalcPlaneCoords = false;
            }

            // Must follow the plane-coordinate step because both write mVertices, and must precede
            // the normals, which are computed from the finished vertices.
            if (mCalcHeight)
            {
                GlSupport.CreateMeshElementHeights(imageData.Data, imageData.DataRowStridePixels, mMeshWidth, mMeshHeight, mHeightScale, mVertices);
                mCalcHeight = false;
            }

            if (mCalcColor)
            {
                GlSupport.CreateMeshElementColors(imageData.Data, imageData.DataRowStridePixels, mMeshWidth, mMeshHeight, mPalette, mColorRangeMin, mColorRangeMax, mVerticeColors);
                mCalcColor = false;
            }

            if (mCalcNormals && Lightning)
            {
                GlSupport.CreateMeshElementNormals(mVertices, mMeshWidth, mMeshHeight, mNormals);
                mCalcNormals = false;
            }

            if (imageData != null)
            {
                imageData.Dispose();
            }
        }

        public override void Render()
        {
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.EnableClientState(ArrayCap.ColorArray);
            if (Lightning)
                GL.EnableClientState(ArrayCap.NormalArray);

            int verticeSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertice));
            int verticeColorSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(VerticeColor));

            // One index buffer, sized for two rows, is reused for every strip by moving the array
            // base pointers down one row each pass; a 100x50 image gives 49 strips of 200 indices.
            for (int y = 0; y < mMeshHeight - 1; y++)
            {
                GL.ColorPointer(4, ColorPointerType.UnsignedByte, 0, mVerticeColors + y * mMeshWidth * verticeColorSize);
                GL.VertexPointer(3, VertexPointerType.Float, 0, mVertices + y * mMeshWidth * verticeSize);
                if (Lightning)
                    GL.NormalPointer(NormalPointerType.Float, 0, mNormals + y * mMeshWidth * verticeSize);
                GL.DrawElements(BeginMode.TriangleStrip, mMeshWidth * 2, DrawElementsType.UnsignedShort, mIndices);
            }

            if (Lightning)
                GL.DisableClientState(ArrayCap.NormalArray);
            GL.DisableClientState(ArrayCap.ColorArray);
            GL.DisableClientState(ArrayCap.VertexArray);
        }

        public void GetSourceImagePoint(float x, float z, out int sourceX, out int sourceY)
        {
            // Adds half the mesh size and rounds, so for a width of 100 x = -50 maps to column 0
            // and x = 0 to column 50; Math.Round sends halves to the even neighbour.
            sourceX = (int)System.Math.Round(x + mMeshWidth / 2f, 0);
            sourceY = (int)System.Math.Round(z + mMeshHeight / 2f, 0);
        }

        protected override void PerformDispose(bool disposing)
        {
            base.PerformDispose(disposing);

            // FreeHGlobal ignores IntPtr.Zero, so buffers never allocated for an empty image do no
            // harm here; this runs from both Dispose and the finalizer.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mVertices);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mVerticeColors);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mNormals);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mIndices);
        }

        protected void CreateArrays()
        {
            // An empty image leaves every buffer pointer at zero.
            if ((mMeshHeight <= 0) || (mMeshWidth <= 0))
            {
                return;
            }

            mVertices = System.Runtime.InteropServices.Marshal.AllocHGlobal(mMeshWidth * mMeshHeight * System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertice)));
            mVerticeColors = System.Runtime.InteropServices.Marshal.AllocHGlobal(mMeshWidth * mMeshHeight * System.Runtime.InteropServices.Marshal.SizeOf(typeof(VerticeColor)));
            mNormals = System.Runtime.InteropServices.Marshal.AllocHGlobal(mMeshWidth * mMeshHeight * System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertice)));
            mIndices = System.Runtime.InteropServices.Marshal.AllocHGlobal(mMeshWidth * 2 * 2);  // mMeshWidth * Lines per Strip * sizeof(UInt16)

            GlSupport.CreateMeshElementIndexes(mMeshWidth, 2, mIndices);
        }
    }
}
