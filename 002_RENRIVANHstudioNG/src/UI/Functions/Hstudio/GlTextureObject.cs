/*
 * Holds one OpenGL texture and four corner points and draws the texture as a single quad. Each
 * loader first calls CreateTexture so a texture of exactly the given size exists, then copies
 * pixels into it with TexSubImage2D; SetCoords places the quad and Render draws it with alpha
 * blending and testing. Loads and renders issue GL calls directly and need a current context.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using PixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    class GlTextureObject : GlObject
    {
        private Vector3 mTopRight;
        private Vector3 mTopLeft;
        private Vector3 mBottomLeft;
        private Vector3 mBottomRight;

        private int mTextureWidth;
        private int mTextureHeight;
        /// <summary>
        /// -1 marks that no texture exists; CreateTexture and PerformDispose test for it.
        /// </summary>
        private int mTextureID = -1;

        public GlTextureObject()
        {
            
        }

        public void LoadFromPtr(IntPtr ptr, int rowStridePixels, int width, int height, System.Windows.Media.PixelFormat format)
        {
            // Invalid input returns quietly, leaving any earlier texture unchanged.
            if ((ptr == IntPtr.Zero) || (width <= 0) || (height <= 0) || (rowStridePixels <= 0))
            {
                return;
            }

            // Runs before the format check, so an unsupported format still creates or resizes the
            // texture before the exception.
            CreateTexture(width, height);

            PixelFormat pixelFormat = PixelFormat.Rgb;
            if ((format == PixelFormats.Pbgra32) || (format == PixelFormats.Bgra32) || (format == PixelFormats.Bgr32))
            {
                pixelFormat = PixelFormat.Bgra;
            }
            else if (format == PixelFormats.Bgr24)
            {
                pixelFormat = PixelFormat.Bgr;
            }
            else if (format == PixelFormats.Rgb24)
            {
                pixelFormat = PixelFormat.Rgb;
            }
            else if (format == PixelFormats.Gray8)
            {
                pixelFormat = PixelFormat.Luminance;
            }
            else
            {
                throw new NotSupportedException("Pixel format not supported");
            }

            // Row length is given in pixels so padded source rows are stepped correctly; it is
            // reset to 0 afterwards so later uploads assume tightly packed rows.
            GL.PixelStore(PixelStoreParameter.UnpackRowLength, rowStridePixels);

            GL.BindTexture(TextureTarget.Texture2D, mTextureID);

            GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, pixelFormat, PixelType.UnsignedByte, ptr);

            GL.BindTexture(TextureTarget.Texture2D, 0);

            GL.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
        }

        public void LoadFromBitmap(BitmapSource bitmap)
        {
            if (bitmap == null)
            {
                return;
            }

            WriteableBitmap writeableBitmap = new WriteableBitmap(bitmap);

            writeableBitmap.Lock();

            try
            {
                // Converts the byte stride to pixels: a Bgr24 image 101 pixels wide with a
                // 304-byte stride gives 304 / 3 = 101.
                LoadFromPtr(writeableBitmap.BackBuffer, writeableBitmap.BackBufferStride / (writeableBitmap.Format.BitsPerPixel / 8),
                            writeableBitmap.PixelWidth, writeableBitmap.PixelHeight, bitmap.Format);
            }
            finally
            {
                // Unlocking in finally releases the back buffer even when LoadFromPtr throws for
                // an unsupported format.
                writeableBitmap.Unlock();
            }
        }

        public void LoadFromGray8Float(IntPtr data, int width, int height)
        {
            if (data == IntPtr.Zero || width <= 0 || height <= 0)
            {
                return;
            }

            CreateTexture(width, height);

            WriteableBitmap bitmap = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Gray8, null);
            bitmap.Lock();

            unsafe
            {
                byte* imageData = (byte*)bitmap.BackBuffer.ToPointer();
                // The source is read as width*height contiguous floats with no row padding, while
                // the destination steps by the bitmap's stride.
                float* data32 = (float*)data.ToPointer();
                int srcOffset = 0;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // The cast drops the fraction and does not clamp, so 127.9 becomes 127.
                        imageData[y * bitmap.BackBufferStride + x] = (byte)data32[srcOffset++];
                    }
                }
            }

            GL.BindTexture(TextureTarget.Texture2D, mTextureID);
            {
                GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, PixelFormat.Luminance, PixelType.UnsignedByte, bitmap.BackBuffer);
            }
            GL.BindTexture(TextureTarget.Texture2D, 0);

            bitmap.Unlock();
        }

        public void LoadTextureBgr24(IntPtr data, int width, int height)
        {
            if (data == IntPtr.Zero || width <= 0 || height <= 0)
            {
                return;
            }

            CreateTexture(width, height);

            GL.BindTexture(TextureTarget.Texture2D, mTextureID);
            {
                // Rows are read under the current unpack settings; no row length is set here.
                GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, PixelFormat.Bgr, PixelType.UnsignedByte, data);
            }
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        public void SetCoords(float trX, float trY, float trZ, float tlX, float tlY, float tlZ, float blX, float blY, float blZ, float brX, float brY, float brZ)
        {
            // Render emits these in top-right, top-left, bottom-left, bottom-right order, so the
            // four points should trace the quad's outline.
            mTopRight = new Vector3(trX, trY, trZ);
            mTopLeft = new Vector3(tlX, tlY, tlZ);
            mBottomLeft = new Vector3(blX, blY, blZ);
            mBottomRight = new Vector3(brX, brY, brZ);
        }

        public override void Render()
        {

            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.AlphaTest);
            GL.AlphaFunc(AlphaFunction.Gequal, 0.1f);
            GL.Enable(EnableCap.Texture2D);
            // Replace mode shows texel colors unchanged, ignoring the current color; the alpha
            // test discards texels below 0.1 alpha and blending mixes the rest.
            GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (float)TextureEnvMode.Replace);

            GL.BindTexture(TextureTarget.Texture2D, mTextureID);

            GL.Begin(BeginMode.Quads);
            {
                // Texture coordinate (0,0) sits on the top-left corner, so the first uploaded row
                // appears along the top edge.
                GL.TexCoord2(1, 0); GL.Vertex3(mTopRight);
                GL.TexCoord2(0, 0); GL.Vertex3(mTopLeft);
                GL.TexCoord2(0, 1); GL.Vertex3(mBottomLeft);
                GL.TexCoord2(1, 1); GL.Vertex3(mBottomRight);
            }
            GL.End();

            GL.BindTexture(TextureTarget.Texture2D, 0);

            // Blend function and texture environment stay as set here; only the enable flags are
            // undone.
            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.Blend);
        }

        protected override void PerformDispose(bool disposing)
        {
            if (mTextureID != -1)
            {
                // Deleting needs a current context; without one, as on the finalizer thread, the
                // id is just forgotten.
                if (OpenTK.Graphics.GraphicsContext.CurrentContext != null)
                {
                    GL.DeleteTexture(mTextureID);
                }

                mTextureID = -1;
            }
        }

        private void CreateTexture(int width, int height)
        {
            // A texture is reused while the size is unchanged, so repeated loads of one size only
            // overwrite pixels.
            if ((width != mTextureWidth) || (height != mTextureHeight) || (mTextureID == -1))
            {
                if (mTextureID != -1)
                {
                    GL.DeleteTexture(mTextureID);
                    mTextureID = -1;
                }

                mTextureID = GL.GenTexture();

                GL.BindTexture(TextureTarget.Texture2D, mTextureID);
                {
                    // Storage is allocated as RGBA with no data; every later upload is converted
                    // into it.
                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
                    // The default minification filter uses mipmaps, which this texture lacks, so
                    // without a linear filter it would be incomplete.
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                }
                GL.BindTexture(TextureTarget.Texture2D, 0);

                mTextureWidth = width;
                mTextureHeight = height;
            }
        }
    }
}
