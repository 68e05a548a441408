/*
 * Draws a flat grid as one textured quad lying in the X/Z plane at GridCenter's Y. Prepare uses
 * WPF to draw a single 256×256 cell (a fill rectangle with an outline), uploads it into an OpenGL
 * texture with mipmaps, and repeats this only while mCreateTexture is set. Render stretches that
 * texture over the quad with repeat wrapping, so each repetition is one GridSpacing-sized cell.
 * Prepare, Render and PerformDispose share mTextureID, where -1 marks that no texture exists.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using PixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL
{
    public class GlGridObject : GLObject
    {
        private Color mLineColor;
        private Color mFillColor;
        public Size GridSize { get; set; }
        public Size GridSpacing { get; set; }
        public Vertice GridCenter { get; set; }
        public bool CrossAtCenter { get; set; }

        public Color LineColor
        {
            get { return mLineColor; }
            set
            {
                if (mLineColor != value)
                {
                    mLineColor = value;
                    // Only a real change forces the texture to be redrawn; assigning the same
                    // colour again costs nothing.
                    mCreateTexture = true;
                }
            }
        }

        public Color FillColor
        {
            get { return mFillColor; }
            set
            {
                if (mFillColor != value)
                {
                    mFillColor = value;
                    mCreateTexture = true;
                }
            }
        }

        /// <summary>
        /// -1 means no OpenGL texture has been generated yet.
        /// </summary>
        private int mTextureID = -1;
        private bool mCreateTexture = true;

        #region Constructors

        public GlGridObject()
        {
            // With these defaults the grid is 1024 wide with 128 spacing, giving 8 cells per side.
            GridSize = new Size(1024, 1024);
            GridSpacing = new Size(128, 128);
            GridCenter = new Vertice();
            
            // The outline is opaque white and the fill is black at about half alpha (0x80).
            LineColor = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
            FillColor = Color.FromArgb(0x80, 0x00, 0x00, 0x00);

            mCreateTexture = true;
        }

        #endregion

        protected override void PerformPrepare()
        {
            if (mCreateTexture)
            {
                // The cell bitmap is always 256×256; the on-screen cell size comes from the
                // texture coordinates, not from this size.
                int width = 256;
                int height = 256;

                // Texture storage is allocated once; later rebuilds overwrite it in place with
                // TexSubImage2D.
                if (mTextureID == -1)
                {
                    mTextureID = GL.GenTexture();
                    GL.BindTexture(TextureTarget.Texture2D, mTextureID);
                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
                    GL.BindTexture(TextureTarget.Texture2D, 0);
                }

                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    // The rectangle is inset by half the pen width, so the 2-pixel stroke spans
                    // 0..256 and the outline reaches the texture edges.
                    double penWidth = 2.0;
                    Pen outlinePen = new Pen(new SolidColorBrush(LineColor), penWidth);
                    drawingContext.DrawRectangle(new SolidColorBrush(FillColor), outlinePen, new Rect(penWidth / 2.0, penWidth / 2.0, width - penWidth, height - penWidth));
                }

                // At 96 DPI one WPF unit is one pixel; Pbgra32 stores BGRA bytes, which are
                // uploaded below as Bgra.
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                renderBitmap.Render(drawingVisual);

                // Copying into a WriteableBitmap exposes a back-buffer pointer that OpenGL can
                // read from.
                WriteableBitmap drawingBitmap = new WriteableBitmap(renderBitmap);

                drawingBitmap.Lock();
                // UnpackRowLength is measured in pixels, so the byte stride is divided by the 4
                // bytes per pixel.
                int stride = drawingBitmap.BackBufferStride / (drawingBitmap.Format.BitsPerPixel >> 3);
                IntPtr drawPixelsPtr = drawingBitmap.BackBuffer;

                GL.BindTexture(TextureTarget.Texture2D, mTextureID);

                GL.PixelStore(PixelStoreParameter.UnpackRowLength, stride); // custom image stride support

                GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, PixelFormat.Bgra, PixelType.UnsignedByte, drawPixelsPtr);
                // TexSubImage2D copies the pixels during the call, so the bitmap can be unlocked
                // right after it.
                drawingBitmap.Unlock();

                // The mipmapped minification filter needs the GenerateMipmap call below; without
                // it the texture would be incomplete.
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (float)TextureMinFilter.LinearMipmapLinear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (float)TextureMagFilter.Nearest);
                // Repeat wrapping lets texture coordinates above 1 tile the cell across the whole
                // grid.
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
                GL.TexParameter(TextureTarget.Texture2D, (TextureParameterName)ExtTextureFilterAnisotropic.TextureMaxAnisotropyExt, 16);
                GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);

                // The unpack row length is reset so that later texture uploads elsewhere read
                // their own rows correctly.
                GL.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }

            // The flag is cleared even when nothing was rebuilt, so Prepare does no work until a
            // colour changes.
            mCreateTexture = false;
        }

        protected override void PerformRender()
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.AlphaTest);
            // Any fragment with non-zero alpha passes.
            GL.AlphaFunc(AlphaFunction.Greater, 0f);
            GL.Enable(EnableCap.Texture2D);

            GL.BindTexture(TextureTarget.Texture2D, mTextureID);

            // The corners go from centre − size/2 to centre + size/2 in X and Z; Y is GridCenter.Y
            // for all four.
            OpenTK.Vector3 v1 = new OpenTK.Vector3((float)(-GridSize.Width / 2d + GridCenter.X), GridCenter.Y, (float)(-GridSize.Height / 2d + GridCenter.Z));
            OpenTK.Vector3 v2 = new OpenTK.Vector3((float) (GridSize.Width / 2d + GridCenter.X), GridCenter.Y, (float)(-GridSize.Height / 2d + GridCenter.Z));
            OpenTK.Vector3 v3 = new OpenTK.Vector3((float) (GridSize.Width / 2d + GridCenter.X), GridCenter.Y, (float) (GridSize.Height / 2d + GridCenter.Z));
            OpenTK.Vector3 v4 = new OpenTK.Vector3((float)(-GridSize.Width / 2d + GridCenter.X), GridCenter.Y, (float) (GridSize.Height / 2d + GridCenter.Z));
            
            // The counts are cells per side in doubles; a 1024 grid at 128 spacing gives 8 across
            // and 4 per half.
            double gridTextureCountX = (GridSize.Width / GridSpacing.Width);
            double halfTextureCountX = GridSize.Width / 2 / (GridSpacing.Width);
            // The fraction term puts the quad centre at u = n + 0.5, mid-cell, or at a whole n
            // with CrossAtCenter, where the outlines cross. For width 1000, spacing 128: half
            // 3.90625, tux1 −0.40625, centre 3.5.
            double tux1 = 0.5 - (halfTextureCountX - Math.Truncate(halfTextureCountX)) + (CrossAtCenter ? 0.5 : 0);
            double tux2 = tux1 + gridTextureCountX;
            double gridTextureCountY = (GridSize.Height / GridSpacing.Height);
            double halfTextureCountY = GridSize.Height / 2 / (GridSpacing.Height);
            double tuy1 = 0.5 - (halfTextureCountY - Math.Truncate(halfTextureCountY)) + (CrossAtCenter ? 0.5 : 0);
            double tuy2 = tuy1 + gridTextureCountY;

            GL.Begin(PrimitiveType.Quads);
            // U runs from tux2 at the −X edge to tux1 at the +X edge, and V from tuy1 at −Z to
            // tuy2 at +Z.
            GL.TexCoord2(tux2, tuy1);
            GL.Vertex3(v1);
            GL.TexCoord2(tux1, tuy1);
            GL.Vertex3(v2);
            GL.TexCoord2(tux1, tuy2);
            GL.Vertex3(v3);
            GL.TexCoord2(tux2, tuy2);
            GL.Vertex3(v4);
            GL.End();

            // Texture binding, texturing, alpha test and blend are all reset after drawing.
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.Blend);
        }

        protected override void PerformDispose(bool disposing)
        {
            if (mTextureID != -1)
            {
                // The texture is deleted only while a GL context is current; either way the id is
                // dropped.
                if (GraphicsContext.CurrentContext != null)
                {
                    GL.DeleteTexture(mTextureID);
                }
                mTextureID = -1;
            }
        }

        /// <summary>
        /// Draws a fixed grid out of line primitives: 2001 lines in each direction, 50 apart,
        /// spanning ±50000 at height −10, with depth testing off during the draw and turned back on
        /// afterwards.
        /// </summary>
        private void RenderWithLines()
        {
            int gridSize = 1000;
            float gridHeight = -10;
            int gridSpacing = 50;
            GL.Enable(EnableCap.LineSmooth);
            GL.Disable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.AlphaTest);
            GL.AlphaFunc(AlphaFunction.Greater, 0.1f);
            GL.Color3(0.75f, 0.75f, 0.75f);
            GL.LineWidth(0.75f);
            GL.Begin(PrimitiveType.Lines);
            for (int i = -gridSize; i <= gridSize; i++)
            {
                GL.Vertex3(i * gridSpacing, gridHeight, -gridSize * gridSpacing);
                GL.Vertex3(i * gridSpacing, gridHeight, gridSize * gridSpacing);
                GL.Vertex3(-gridSize * gridSpacing, gridHeight, i * gridSpacing);
                GL.Vertex3(gridSize * gridSpacing, gridHeight, i * gridSpacing);
            }
            GL.End();
            GL.Disable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.Blend);
            GL.Enable(EnableCap.DepthTest);
        }
    }
}
