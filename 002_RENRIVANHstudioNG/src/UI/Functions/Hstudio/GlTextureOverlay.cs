/*
 * Renders a set of text strings with GDI+ into a bitmap and shows that bitmap as an OpenGL texture
 * on a quad centered on the origin. AddText, ChangeText and Clear edit the pending strings; Update
 * redraws the whole bitmap and uploads it; Render draws the texture as last uploaded, so edits
 * show only after Update. The constructor already creates the texture, so a GL context has to be
 * current then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using OpenTK.Graphics.OpenGL;
using PixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;
using Rectangle = System.Drawing.Rectangle;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    class GlTextureOverlay
    {
        private readonly Bitmap TextBitmap;
        private readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 11);

        /// <summary>
        /// Parallel lists: entry i of each belongs to the same string, and AddText keeps them in
        /// step.
        /// </summary>
        private List<PointF> _positions;
        private List<String> _texts;
        private List<Brush> _colours;

        private int _textureId;

        public GlTextureOverlay(Size size)
        {
            _positions = new List<PointF>();
            _texts = new List<String>();
            _colours = new List<Brush>();
            TextBitmap = new Bitmap(size.Width, size.Height);
            CreateTexture();
        }

        public void Dispose()
        {
            // GL never hands out 0 as a texture name, so 0 marks the texture as gone and a second
            // call skips deletion.
            if (_textureId > 0)
            {
                GL.DeleteTexture(_textureId);
                _textureId = 0;
            }
            TextBitmap.Dispose();
        }

        public void AddText(string s, PointF pos, Brush col)
        {     
            _texts.Add(s);
            _positions.Add(pos);
            _colours.Add(col);
        }

        public void ChangeText(int ind, string newText)
        {
            // An index past the end is ignored, but a negative index throws from the list indexer.
            if (ind < _texts.Count)
            {
                _texts[ind] = newText;
            }
        }

        public void Clear()
        {
            _texts.Clear();
            _positions.Clear();
            _colours.Clear();
        }

        private void CreateTexture()
        {
            GL.GenTextures(1, out _textureId);
            GL.BindTexture(TextureTarget.Texture2D, _textureId);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, TextBitmap.Width, TextBitmap.Height, 0,
                          PixelFormat.Bgra, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.Finish();
        }

        public void Update()
        {
            using (var gfx = Graphics.FromImage(TextBitmap))
            {
                gfx.Clear(Color.Transparent);
                gfx.TextRenderingHint = TextRenderingHint.SystemDefault;
                for (var i = 0; i < _texts.Count; i++)
                {
                    // Positions use a center origin with y pointing up; for an 800x600 bitmap
                    // (0,0) maps to pixel (400,300) and (-400,300) to the top-left corner (0,0).
                    PointF textPosition = new PointF(_positions[i].X + TextBitmap.Width * 0.5f, TextBitmap.Height - (_positions[i].Y + TextBitmap.Height * 0.5f));
                    gfx.DrawString(_texts[i], TextFont, _colours[i], textPosition);
                }
            }

            GL.BindTexture(TextureTarget.Texture2D, _textureId);

            // Format32bppArgb is stored as B,G,R,A bytes with rows of exactly width*4 bytes, which
            // matches the Bgra upload with no row length setting.
            BitmapData data = TextBitmap.LockBits(new Rectangle(0, 0, TextBitmap.Width, TextBitmap.Height), ImageLockMode.ReadOnly, global::System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, TextBitmap.Width, TextBitmap.Height, PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            TextBitmap.UnlockBits(data);

            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        public void Render()
        {
            // No blending is enabled, so texels at or above 0.1 alpha are drawn opaque and the
            // rest are discarded.
            GL.Enable(EnableCap.AlphaTest);
            GL.AlphaFunc(AlphaFunction.Gequal, 0.1f);
            GL.Enable(EnableCap.Texture2D);
            GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (float)TextureEnvMode.Replace);

            GL.BindTexture(TextureTarget.Texture2D, _textureId);

            GL.Begin(BeginMode.Quads);
            // The quad spans the bitmap's pixel size around the origin with texture row 0 at the
            // top, so with one unit per pixel each texel covers one pixel.
            GL.TexCoord2(0, 1);
            GL.Vertex2(-TextBitmap.Width * 0.5f, -TextBitmap.Height * 0.5f);

            GL.TexCoord2(1, 1);
            GL.Vertex2(TextBitmap.Width * 0.5f, -TextBitmap.Height * 0.5f);

            GL.TexCoord2(1, 0);
            GL.Vertex2(TextBitmap.Width * 0.5f, TextBitmap.Height * 0.5f);

            GL.TexCoord2(0, 0);
            GL.Vertex2(-TextBitmap.Width * 0.5f, TextBitmap.Height * 0.5f);
            GL.End();

            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.AlphaTest);
        }
    }
}
