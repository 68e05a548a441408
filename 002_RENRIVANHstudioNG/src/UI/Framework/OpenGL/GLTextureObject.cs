/*
 * Keeps one OpenGL 2D texture and draws it as a tinted, alpha-blended quad between four
 * caller-given corners. LoadFromBitmap locks a WPF bitmap and passes its back buffer to
 * LoadFromPtr. LoadFromPtr picks the matching GL pixel format and uploads with TexSubImage2D into
 * storage from CreateTexture, which is reallocated only when the size changes. SetCoords places
 * the quad, PerformRender draws it, Clear zero-fills the texels, and PerformDispose deletes the
 * texture. All GL calls need the rendering context to be current.
 */
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.ImageApplications.Utils;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL {
  public class GLTextureObject : GLObject {
    /// <summary>
    /// -1 means no texture exists yet. Clear and PerformDispose do nothing in that state.
    /// </summary>
    private int mTextureID = -1;
    private Vector3 mTopRight, mTopLeft, mBottomLeft, mBottomRight;
    private int mTextureWidth, mTextureHeight;

    public Vector3 TopRight {
      get { return mTopRight; }
    }

    public Vector3 TopLeft {
      get { return mTopLeft; }
    }

    public Vector3 BottomRight {
      get { return mBottomRight; }
    }

    public Vector3 BottomLeft {
      get { return mBottomLeft; }
    }

    public System.Windows.Media.Color Tint { get; set; }

    public GLTextureObject() : base() {
      Tint = System.Windows.Media.Colors.White;
    }

    public void LoadFromBitmap(BitmapSource bitmap) {
      if (null == bitmap)
        return;
      WriteableBitmap writeBitmap = new WriteableBitmap(bitmap);
      writeBitmap.Lock();
      try {
        // Converts the byte stride to a pixel stride for UnpackRowLength. For example, a Bgra32
        // bitmap with a stride of 4000 bytes gives 1000 pixels.
        LoadFromPtr(writeBitmap.BackBuffer, writeBitmap.BackBufferStride / (writeBitmap.Format.BitsPerPixel >> 3), writeBitmap.PixelWidth, writeBitmap.PixelHeight, bitmap.Format);
      } finally {
        writeBitmap.Unlock();
      }
    }

    public void LoadFromPtr(IntPtr ptr, int rowStridePixels, int width, int height, System.Windows.Media.PixelFormat format) {
      // Null pointers and non-positive sizes are ignored silently, leaving any existing texture
      // unchanged.
      if (ptr == IntPtr.Zero || width <= 0 || height <= 0 || rowStridePixels <= 0)
        return;
      CreateTexture(width, height);
      OpenTK.Graphics.OpenGL.PixelFormat imgPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat.Rgb;
      if (format == System.Windows.Media.PixelFormats.Pbgra32 || format == System.Windows.Media.PixelFormats.Bgra32 || format == System.Windows.Media.PixelFormats.Bgr32)
        imgPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat.Bgra;
      else if (format == System.Windows.Media.PixelFormats.Bgr24)
        imgPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat.Bgr;
      else if (format == System.Windows.Media.PixelFormats.Rgb24)
        imgPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat.Rgb;
      else if (format == System.Windows.Media.PixelFormats.Gray8)
        imgPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat.Luminance;
      else
        throw new NotSupportedException("Pixel format not supported");
      // The row length lets source rows that are longer than width be skipped correctly. It is
      // reset to 0 afterwards so later uploads assume tightly packed rows.
      GL.PixelStore(PixelStoreParameter.UnpackRowLength, rowStridePixels);
      GL.BindTexture(TextureTarget.Texture2D, mTextureID);
      GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, imgPixelFormat, PixelType.UnsignedByte, ptr);
      GL.BindTexture(TextureTarget.Texture2D, 0);
      GL.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
    }

    public void Clear() {
      if (mTextureID != -1) {
        // Four bytes per texel, matching the Bgra upload below. For example, a 256×128 texture
        // needs 131072 zero bytes.
        IntPtr ptr = Marshal.AllocHGlobal(mTextureHeight * mTextureWidth * 4);
        try {
          GraphicsTools.Memset(ptr, 0, mTextureHeight * mTextureWidth * 4);
          GL.BindTexture(TextureTarget.Texture2D, mTextureID);
          GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, mTextureWidth, mTextureHeight, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, ptr);
          GL.BindTexture(TextureTarget.Texture2D, 0);
        } finally {
          Marshal.FreeHGlobal(ptr);
        }
      }
    }

    public void SetCoords(float trX, float trY, float trZ, float tlX, float tlY, float tlZ, float blX, float blY, float blZ, float brX, float brY, float brZ) {
      mTopRight = new Vector3(trX, trY, trZ);
      mTopLeft = new Vector3(tlX, tlY, tlZ);
      mBottomLeft = new Vector3(blX, blY, blZ);
      mBottomRight = new Vector3(brX, brY, brZ);
    }

    protected override void PerformRender() {
      GL.Enable(EnableCap.Blend);
      // Colour uses standard source-over blending, while the destination alpha keeps its value and
      // adds the source alpha. The alpha test then discards fragments with alpha of 0.1 or less.
      GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.SrcAlpha, BlendingFactorDest.One);
      GL.Enable(EnableCap.AlphaTest);
      GL.AlphaFunc(AlphaFunction.Greater, 0.1f);
      GL.Enable(EnableCap.Texture2D);
      // Modulate multiplies texel colours by the current colour, so Tint both tints the image and
      // scales its alpha.
      GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, ((float)TextureEnvMode.Modulate));
      GL.BindTexture(TextureTarget.Texture2D, mTextureID);
      GL.Begin(PrimitiveType.Quads);
      GL.Color4(Tint.R, Tint.G, Tint.B, Tint.A);
      // Texture coordinate (0,0) is placed at TopLeft and (1,1) at BottomRight, so the first
      // uploaded row runs along the top edge. Every vertex gets an upward normal.
      GL.TexCoord2(1, 0);
      GL.Normal3(0, 1, 0);
      GL.Vertex3(mTopRight);
      GL.TexCoord2(0, 0);
      GL.Normal3(0, 1, 0);
      GL.Vertex3(mTopLeft);
      GL.TexCoord2(0, 1);
      GL.Normal3(0, 1, 0);
      GL.Vertex3(mBottomLeft);
      GL.TexCoord2(1, 1);
      GL.Normal3(0, 1, 0);
      GL.Vertex3(mBottomRight);
      GL.End();
      GL.BindTexture(TextureTarget.Texture2D, 0);
      GL.Disable(EnableCap.Texture2D);
      GL.Disable(EnableCap.AlphaTest);
      GL.Disable(EnableCap.Blend);
    }

    protected override void PerformDispose(bool disposing) {
      if (mTextureID != -1) {
        // Without a current context the GL name cannot be deleted here, but the ID is still reset
        // so the object is not reused.
        if (GraphicsContext.CurrentContext != null)
          GL.DeleteTexture(mTextureID);
        mTextureID = -1;
      }
    }

    private void CreateTexture(int width, int height) {
      // The texture is rebuilt only when the size changes or none exists. The width and height
      // start at 0, so the first call always creates one.
      if (width != mTextureWidth || height != mTextureHeight || mTextureID == -1) {
        if (mTextureID != -1) {
          GL.DeleteTexture(mTextureID);
          mTextureID = -1;
        }
        mTextureID = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, mTextureID);
        // Storage is allocated as RGBA with no initial data and no mipmaps, with linear filtering
        // for minification and magnification. The contents come later from TexSubImage2D.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, ((int)TextureMinFilter.Linear));
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, ((int)TextureMagFilter.Linear));
        GL.BindTexture(TextureTarget.Texture2D, 0);
        mTextureWidth = width;
        mTextureHeight = height;
      }
    }
  }
}
