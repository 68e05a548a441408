using System;
using RENRIVAN.Diagnostics;
using RENRIVAN.Numerics;
using RENRIVAN.Utilities;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace Utils
    {
      // Utilities class for image processing.
      //
      // Most of the operations are static methods, so callers use the class name
      // (e.g. `ImageProcessingUtils.IsOnLine(...)`) instead of an instance.
      public partial class ImageProcessingUtils
      {
        public ImageProcessingUtils()
        {
        }

        public static float GetObjectSizeSetting(
          IPImage image)
        {
          float objectSize = 0.0f;
          objectSize = GetObjectSize(image);
          // The result is truncated toward zero before the float return, e.g. size 48 gives
          // (48-33)*0.6667 = 10, and size 20 gives -8.67, which becomes -8.
          return (int)((objectSize - 33) * 0.6666667f);
        }

        // Checks whether point c is collinear with a and b and lies on
        // the segment from a to b.
        public static bool IsOnLineBetween(
          IntPoint a, 
          IntPoint b, 
          IntPoint c)
        {
          int tmp = 0;
          int rx = a.x;
          int qx = c.x - rx;
          int py = a.y;
          int qy = b.y - py;
          int qprx = b.x - rx;
          int pqy = c.y - py;
          // Twice the triangle area of a, b, c; zero means the three points are collinear.
          // Products can overflow int for large coordinates.
          int areaAmongPQR = Math.Abs(pqy * qprx - qy * qx);
          if (areaAmongPQR != 0)
          {
            return false;
          }
          else
          {
            // Dot product of (c-a) and (b-a); a negative value puts c before a, and a value above
            // |b-a|² puts c past b.
            tmp = pqy * qy + qprx * qx;
            if (tmp < 0)
            {
              return false;
            }
            else if (tmp <= qprx * qprx + qy * qy)
            {
              return true;
            }
          }

          return false;
        }

        // Checks if the line segment constructed from the points a and b
        // contains the point c.
        public static bool IsOnLine(
          IntPoint a, 
          IntPoint b, 
          IntPoint c)
        {
          double distanceToSubPoints = c.DistanceTo(ref a) + c.DistanceTo(ref b);
          double distanceFromPtoP = distanceToSubPoints - a.DistanceTo(ref b);
          // Tolerance is double epsilon, so rounding in the square roots can reject points that
          // lie exactly on the segment.
          if (distanceFromPtoP > -2.220446049250313e-16 &&
              distanceFromPtoP < 2.220446049250313e-16)
          {
            return true;
          }

          return false;
        }
      }
    }
  }
}
