using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace OpenGL
    {
      // Support class for OpenGL.
      //
      // Fills the unmanaged vertex, colour, normal and index arrays of height-map meshes drawn
      // from float images. A vertex is three floats (X, Y, Z): X and Z are the pixel position on
      // the plane and Y is the pixel value times the height scale. A colour is four bytes R, G,
      // B, A.
      public class GlSupport
      {
        /// <summary>
        /// Holds no state; the constructor does nothing.
        /// </summary>
        public GlSupport()
        {
        }

        // Whole image meshes: one vertex per pixel, centred on the origin.

        public static unsafe void CreateMeshElementPlaneCoords(int width, int height, IntPtr vertices)
        {
          float* v = (float*)vertices.ToPointer();
          int x0 = -width / 2, y0 = -height / 2;
          for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++, v += 3)
            {
              v[0] = x0 + x;
              v[2] = y0 + y;
            }
        }

        public static unsafe void CreateMeshElementHeights(IntPtr data, int stridePixels, int width, int height, double heightScale, IntPtr vertices)
        {
          float* v = (float*)vertices.ToPointer();
          for (int y = 0; y < height; y++)
          {
            float* row = (float*)data.ToPointer() + (long)y * stridePixels;
            for (int x = 0; x < width; x++, v += 3)
              v[1] = HeightOf(row[x], heightScale);
          }
        }

        public static unsafe void CreateMeshElementColors(IntPtr data, int stridePixels, int width, int height, BitmapPalette palette, float min, float max, IntPtr colors)
        {
          Color[] pal = PaletteColors(palette);
          byte* c = (byte*)colors.ToPointer();
          for (int y = 0; y < height; y++)
          {
            float* row = (float*)data.ToPointer() + (long)y * stridePixels;
            for (int x = 0; x < width; x++, c += 4)
              WriteColor(c, pal[PaletteIndex(row[x], min, max)]);
          }
        }

        /// <summary>
        /// As CreateMeshElementColors, with a fluorescence image blended over the palette colours:
        /// a one-byte fluorescence pixel adds green, a three- or four-byte one (B, G, R order) its
        /// own colour, each weighted by flsAlpha (0..255) times its brightness.
        /// </summary>
        public static unsafe void CreateMeshElementColorsWithOverlay(IntPtr data, int stridePixels, IntPtr flsData, int flsStridePixels, int flsBytesPerPixel,
          int flsAlpha, int width, int height, BitmapPalette palette, float min, float max, IntPtr colors)
        {
          Color[] pal = PaletteColors(palette);
          byte* c = (byte*)colors.ToPointer();
          for (int y = 0; y < height; y++)
          {
            float* row = (float*)data.ToPointer() + (long)y * stridePixels;
            byte* fls = (byte*)flsData.ToPointer() + (long)y * flsStridePixels * flsBytesPerPixel;
            for (int x = 0; x < width; x++, c += 4, fls += flsBytesPerPixel)
            {
              Color p = pal[PaletteIndex(row[x], min, max)];
              byte r = 0, g = fls[0], b = 0;
              if (flsBytesPerPixel >= 3)
              {
                b = fls[0];
                g = fls[1];
                r = fls[2];
              }
              float w = flsAlpha / 255.0f * Math.Max(r, Math.Max(g, b)) / 255.0f;
              p.R = (byte)(p.R * (1 - w) + r * w);
              p.G = (byte)(p.G * (1 - w) + g * w);
              p.B = (byte)(p.B * (1 - w) + b * w);
              WriteColor(c, p);
            }
          }
        }

        /// <summary>
        /// Unit normals of the mesh, each from the vertices beside it in both directions (one
        /// side only at the border).
        /// </summary>
        public static unsafe void CreateMeshElementNormals(IntPtr vertices, int width, int height, IntPtr normals)
        {
          float* v = (float*)vertices.ToPointer();
          float* n = (float*)normals.ToPointer();
          for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
              float* l = v + 3 * (y * width + Math.Max(x - 1, 0));
              float* r = v + 3 * (y * width + Math.Min(x + 1, width - 1));
              float* u = v + 3 * (Math.Max(y - 1, 0) * width + x);
              float* d = v + 3 * (Math.Min(y + 1, height - 1) * width + x);
              // Cross product of the row direction (u to d) and the column direction (l to r).
              float ax = d[0] - u[0], ay = d[1] - u[1], az = d[2] - u[2];
              float bx = r[0] - l[0], by = r[1] - l[1], bz = r[2] - l[2];
              float nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
              float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
              float* o = n + 3 * (y * width + x);
              if (len > 0)
              {
                o[0] = nx / len;
                o[1] = ny / len;
                o[2] = nz / len;
              }
              else
              {
                o[0] = 0;
                o[1] = 1;
                o[2] = 0;
              }
            }
        }

        /// <summary>
        /// Indices (UInt16) of one triangle strip over `lines` rows of `width` vertices, zig-zagging
        /// between the rows: 0, width, 1, width + 1, ...
        /// </summary>
        public static unsafe void CreateMeshElementIndexes(int width, int lines, IntPtr indices)
        {
          ushort* p = (ushort*)indices.ToPointer();
          for (int l = 0; l < lines - 1; l++)
            for (int x = 0; x < width; x++)
            {
              *p++ = (ushort)(l * width + x);
              *p++ = (ushort)((l + 1) * width + x);
            }
        }

        // Meshes of one part of an image: every sampling-th pixel of the rect, plus its last
        // column and row, so neighbouring parts meet. Positions are the rect's coordinates; the
        // data holds the part's pixels from its top left corner.

        /// <summary>
        /// Indices (UInt32) of one triangle strip over the whole sampled part, rows joined by
        /// repeated indices that make empty triangles. Returns the number of indices.
        /// </summary>
        public static unsafe int CreateMeshElementIntIndexes(Int32Rect rect, int sampling, IntPtr indices)
        {
          int nx = SampleCount(rect.Width, sampling), ny = SampleCount(rect.Height, sampling);
          uint* p = (uint*)indices.ToPointer();
          int count = 0;
          for (int j = 0; j < ny - 1; j++)
          {
            if (j > 0)
            {
              p[count++] = (uint)(j * nx + nx - 1);
              p[count++] = (uint)(j * nx);
            }
            for (int i = 0; i < nx; i++)
            {
              p[count++] = (uint)(j * nx + i);
              p[count++] = (uint)((j + 1) * nx + i);
            }
          }
          return count;
        }

        public static unsafe void CreateMeshElementPlaneCoords(Int32Rect rect, int sampling, IntPtr vertices)
        {
          int nx = SampleCount(rect.Width, sampling), ny = SampleCount(rect.Height, sampling);
          float* v = (float*)vertices.ToPointer();
          for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++, v += 3)
            {
              v[0] = rect.X + SamplePos(i, rect.Width, sampling);
              v[2] = rect.Y + SamplePos(j, rect.Height, sampling);
            }
        }

        public static unsafe void CreateMeshElementHeights(Int32Rect rect, int sampling, IntPtr data, int stridePixels, double heightScale, IntPtr vertices)
        {
          int nx = SampleCount(rect.Width, sampling), ny = SampleCount(rect.Height, sampling);
          float* v = (float*)vertices.ToPointer();
          for (int j = 0; j < ny; j++)
          {
            float* row = (float*)data.ToPointer() + (long)SamplePos(j, rect.Height, sampling) * stridePixels;
            for (int i = 0; i < nx; i++, v += 3)
              v[1] = HeightOf(row[SamplePos(i, rect.Width, sampling)], heightScale);
          }
        }

        public static unsafe void CreateMeshElementColors(Int32Rect rect, int sampling, IntPtr data, int stridePixels, BitmapPalette palette, float min, float max, IntPtr colors)
        {
          Color[] pal = PaletteColors(palette);
          int nx = SampleCount(rect.Width, sampling), ny = SampleCount(rect.Height, sampling);
          byte* c = (byte*)colors.ToPointer();
          for (int j = 0; j < ny; j++)
          {
            float* row = (float*)data.ToPointer() + (long)SamplePos(j, rect.Height, sampling) * stridePixels;
            for (int i = 0; i < nx; i++, c += 4)
              WriteColor(c, pal[PaletteIndex(row[SamplePos(i, rect.Width, sampling)], min, max)]);
          }
        }

        // Number of samples along a side: 0, sampling, 2 * sampling, ... and the last pixel.
        private static int SampleCount(int size, int sampling)
        {
          if (size <= 0)
            return 0;
          sampling = Math.Max(sampling, 1);
          return (size - 1 + sampling - 1) / sampling + 1;
        }

        private static int SamplePos(int i, int size, int sampling)
        {
          return Math.Min(i * Math.Max(sampling, 1), size - 1);
        }

        // Not-a-number pixels (outside a stitched image) lie flat at height 0.
        private static float HeightOf(float value, double heightScale)
        {
          return float.IsNaN(value) ? 0f : (float)(value * heightScale);
        }

        private static int PaletteIndex(float value, float min, float max)
        {
          if (float.IsNaN(value) || max <= min)
            return 0;
          float f = (value - min) * 255.0f / (max - min);
          return f <= 0 ? 0 : f >= 255 ? 255 : (int)f;
        }

        // The palette's colours stretched or cut to 256 entries.
        private static Color[] PaletteColors(BitmapPalette palette)
        {
          var colors = palette.Colors;
          Color[] pal = new Color[256];
          for (int i = 0; i < 256; i++)
            pal[i] = colors[i * colors.Count / 256];
          return pal;
        }

        private static unsafe void WriteColor(byte* c, Color color)
        {
          c[0] = color.R;
          c[1] = color.G;
          c[2] = color.B;
          c[3] = 255;
        }
      }
    }
  }
}
