/*
 * Renders a height-map image as an OpenGL mesh with one vertex per pixel, stored in unmanaged
 * buffers that the constructor allocates once. Prepare recomputes only the parts the base-class
 * dirty flags mark (plane coordinates, heights, colours, normals) and clears each flag after it is
 * rebuilt. Render then draws every pair of adjacent pixel rows as a triangle strip, using a single
 * two-row index buffer. The buffers must exist before Calculate runs, because the GlSupport
 * helpers write straight into them.
 */
using System;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.Common;
using RENRIVAN.ImageProcessing.OpenGL;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL
{
    public class GLHeightMapBasicObject : GLHeightMapObject
    {
        #region Constructors

        /// <summary>
        /// The base constructor sets the mesh size from the image, so CreateArrays can size the
        /// buffers from it.
        /// </summary>
        public GLHeightMapBasicObject(IImageSource image, IImageSource flsImage, int flsAlpha) : base(image, flsImage, flsAlpha)
        {
            CreateArrays();
        }

        #endregion

        protected override void PerformPrepare()
        {
            if (NeedCalculate())
            {
                Calculate();
            }
        }

        protected override void PerformRender()
        {
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.EnableClientState(ArrayCap.ColorArray);
            if (mLightingEnabled)
            {
                GL.EnableClientState(ArrayCap.NormalArray);
            }

            // Strides are the struct sizes in bytes; the pointer calls below pass stride 0, which
            // means the arrays are tightly packed.
            int vertexStride = Marshal.SizeOf(typeof(Vertice));
            int color4Stride = Marshal.SizeOf(typeof(VerticeColor));
            // A mesh of H rows gives H-1 strips; a 4×3 image draws 2 strips of 8 indices each.
            for (int y = 0; y < mMeshHeight - 1; y++)
            {
                // Each array pointer is moved to the start of row y, so the same two-row index
                // buffer serves every strip.
                GL.ColorPointer(4, ColorPointerType.UnsignedByte, 0, mVerticeColors + y * mMeshWidth * color4Stride);
                GL.VertexPointer(3, VertexPointerType.Float, 0, mVertices + y * mMeshWidth * vertexStride);
                if (mLightingEnabled)
                {
                    GL.NormalPointer(NormalPointerType.Float, 0, mNormals + y * mMeshWidth * vertexStride);
                }
                GL.DrawElements(PrimitiveType.TriangleStrip, mMeshWidth * 2, DrawElementsType.UnsignedShort, mIndices);
            }

            if (mLightingEnabled)
            {
                GL.DisableClientState(ArrayCap.NormalArray);
            }
            GL.DisableClientState(ArrayCap.ColorArray);
            GL.DisableClientState(ArrayCap.VertexArray);
        }

        private bool NeedCalculate()
        {
            // Normals matter only with lighting; while lighting is off they stay dirty and are
            // built on the first lit Prepare.
            return mCalcPlaneCoords || mCalcHeight || mCalcColor || (mCalcNormals && mLightingEnabled);
        }

        private void Calculate()
        {
            ImageData imgData = null;
            ImageData flsImgData = null;
            // Only heights and colours read pixels, so the image data is not fetched for plane or
            // normal updates alone.
            if (mCalcHeight || mCalcColor)
            {
                imgData = mImage.GetData();
                flsImgData = mFlsImage?.GetData();

                // A null imgData makes the comparison false, so this throws only when data exists
                // and reports itself invalid.
                if (imgData?.ValidUnmanaged == false)
                {
                    throw new System.InvalidOperationException("Not a valid image");
                }
            }

            var watch = System.Diagnostics.Stopwatch.StartNew();
            if (mCalcPlaneCoords)
            {
                // Plane coordinates and heights both write into mVertices; plane coordinates go
                // first.
                GlSupport.CreateMeshElementPlaneCoords(mMeshWidth, mMeshHeight, mVertices);
                mCalcPlaneCoords = false;
            }

            if (mCalcHeight)
            {
                GlSupport.CreateMeshElementHeights(imgData.Data, imgData.DataRowStridePixels, mMeshWidth, mMeshHeight,
                    mHeightScale, mVertices);
                mCalcHeight = false;
            }

            if (mCalcColor)
            {
                if (flsImgData == null)
                {
                    GlSupport.CreateMeshElementColors(imgData.Data, imgData.DataRowStridePixels, mMeshWidth, mMeshHeight,
                        mPalette, mColorRangeMin, mColorRangeMax, mVerticeColors);
                }
                else
                {
                    GlSupport.CreateMeshElementColorsWithOverlay(imgData.Data, imgData.DataRowStridePixels, flsImgData.Data, flsImgData.DataRowStridePixels, flsImgData.BytesPerPixel, mFlsAlpha,
                        mMeshWidth, mMeshHeight,
                        mPalette, mColorRangeMin, mColorRangeMax, mVerticeColors);
                }
                mCalcColor = false;
            }

            // Normals are derived from mVertices, so they are computed after heights are in place.
            if (mCalcNormals && mLightingEnabled)
            {
                GlSupport.CreateMeshElementNormals(mVertices, mMeshWidth, mMeshHeight, mNormals);
                mCalcNormals = false;
            }

            // Image data is released once every buffer that needed it has been filled.
            imgData?.Dispose();
            flsImgData?.Dispose();
        }

        private void CreateArrays()
        {
            // A zero-sized image leaves every pointer at IntPtr.Zero.
            if (mMeshHeight <= 0 || mMeshWidth <= 0)
            {
                return;
            }

            mVertices = Marshal.AllocHGlobal(mMeshWidth * mMeshHeight * Marshal.SizeOf(typeof(Vertice)));
            mVerticeColors = Marshal.AllocHGlobal(mMeshWidth * mMeshHeight * Marshal.SizeOf(typeof(VerticeColor)));
            mNormals = Marshal.AllocHGlobal(mMeshWidth * mMeshHeight * Marshal.SizeOf(typeof(Vertice)));
            // The index buffer covers only two rows (width × 2 shorts), because Render re-bases
            // the vertex pointers for each strip.
            mIndices = Marshal.AllocHGlobal(mMeshWidth * 2 * sizeof(short));
            GlSupport.CreateMeshElementIndexes(mMeshWidth, 2, mIndices);
        }
    }
}
