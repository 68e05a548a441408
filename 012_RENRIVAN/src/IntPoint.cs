/*
 * A pixel position as a pair of ints that prints as "(x,y)" and gives the straight-line distance
 * to another point.
 */
using System;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    /// <summary>
    /// A pixel position.
    /// </summary>
    public struct IntPoint
    {
      public int x, y;

      public IntPoint(int x, int y)
      {
        this.x = x;
        this.y = y;
      }

      public double DistanceTo(ref IntPoint p)
      {
        double dx = p.x - x, dy = p.y - y;
        // The squares are taken as doubles, so large offsets cannot overflow int.
        return Math.Sqrt(dx * dx + dy * dy);
      }

      public override string ToString()
      {
        return "(" + x + "," + y + ")";
      }
    }
  }
}
