using System;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    /// <summary>
    /// Haralick texture features from the grey-level co-occurrence matrix (GLCM) of an 8-bit
    /// image: levels are binned to 32 grey levels, neighbour pairs are counted both ways
    /// (symmetric) at distance 1 in the chosen directions, and only pairs with both pixels inside
    /// the mask count.
    /// </summary>
    public class TextureFeatureCalculator
    {
      public const int GrayLevels = 32;

      /// <summary>
      /// The order of the features Calculate returns.
      /// </summary>
      public enum Features
      {
        Contrast = 0, Homogeneity, Entropy, Energy, MaxProb, ClusterTendency, ClusterShade, CorrelationInfo1, CorrelationInfo2, Correlation
      }

      public TextureFeatureCalculator()
      {
      }

      /// <summary>
      /// Values are fixed at 0 and 1, so stored or passed numbers keep their meaning.
      /// </summary>
      public enum GlcmDirections
      {
        GLCM_DIRECTIONS_ALL = 0,
        GLCM_DIRECTIONS_DIAGONAL_LR = 1
      }

      /// <summary>
      /// The ten features (see Features) of the image part inside the mask (null: the whole
      /// image). Directions: all four (0, 45, 90 and 135 degrees) or the left-to-right diagonal
      /// only. With no pixel pair every feature is 0.
      /// </summary>
      public static unsafe float[] Calculate(byte* image, int stride, byte* mask, int maskStride, int width, int height, GlcmDirections directions)
      {
        double[,] p = new double[GrayLevels, GrayLevels];
        int[][] offsets = directions == GlcmDirections.GLCM_DIRECTIONS_DIAGONAL_LR
          ? new[] { new[] { 1, 1 } }
          : new[] { new[] { 1, 0 }, new[] { 1, 1 }, new[] { 0, 1 }, new[] { -1, 1 } };
        double total = 0;
        for (int y = 0; y < height; y++)
          for (int x = 0; x < width; x++)
          {
            if (mask != null && mask[y * maskStride + x] == 0)
              continue;
            int a = image[y * stride + x] * GrayLevels / 256;
            foreach (int[] o in offsets)
            {
              int nx = x + o[0], ny = y + o[1];
              if (nx < 0 || nx >= width || ny >= height || (mask != null && mask[ny * maskStride + nx] == 0))
                continue;
              int b = image[ny * stride + nx] * GrayLevels / 256;
              p[a, b]++;
              p[b, a]++;
              total += 2;
            }
          }
        var f = new float[10];
        if (total == 0)
          return f;

        double[] px = new double[GrayLevels];
        for (int i = 0; i < GrayLevels; i++)
          for (int j = 0; j < GrayLevels; j++)
          {
            p[i, j] /= total;
            px[i] += p[i, j];
          }
        double mean = 0, variance = 0;
        for (int i = 0; i < GrayLevels; i++)
          mean += i * px[i];
        for (int i = 0; i < GrayLevels; i++)
          variance += (i - mean) * (i - mean) * px[i];

        double contrast = 0, homogeneity = 0, entropy = 0, energy = 0, maxProb = 0, tendency = 0, shade = 0, correlation = 0, hxy1 = 0, hxy2 = 0, hx = 0;
        for (int i = 0; i < GrayLevels; i++)
        {
          if (px[i] > 0)
            hx -= px[i] * Math.Log(px[i]);
          for (int j = 0; j < GrayLevels; j++)
          {
            double v = p[i, j], d = i - j, s = i + j - 2 * mean, pp = px[i] * px[j];
            contrast += d * d * v;
            homogeneity += v / (1 + d * d);
            energy += v * v;
            maxProb = Math.Max(maxProb, v);
            tendency += s * s * v;
            shade += s * s * s * v;
            correlation += (i - mean) * (j - mean) * v;
            if (v > 0)
              entropy -= v * Math.Log(v);
            if (pp > 0)
            {
              hxy1 -= v * Math.Log(pp);
              hxy2 -= pp * Math.Log(pp);
            }
          }
        }
        f[(int)Features.Contrast] = (float)contrast;
        f[(int)Features.Homogeneity] = (float)homogeneity;
        f[(int)Features.Entropy] = (float)entropy;
        f[(int)Features.Energy] = (float)energy;
        f[(int)Features.MaxProb] = (float)maxProb;
        f[(int)Features.ClusterTendency] = (float)tendency;
        f[(int)Features.ClusterShade] = (float)shade;
        f[(int)Features.CorrelationInfo1] = hx > 0 ? (float)((entropy - hxy1) / hx) : 0;
        f[(int)Features.CorrelationInfo2] = (float)Math.Sqrt(Math.Max(0, 1 - Math.Exp(-2 * (hxy2 - entropy))));
        f[(int)Features.Correlation] = variance > 0 ? (float)(correlation / variance) : 0;
        return f;
      }
    }
  }
}
