using System.Windows;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    /// <summary>
    /// A pixel rectangle: its top left corner and size.
    /// </summary>
    public struct IntRect
    {
      public int x, y, width, height;

      public IntRect(int x, int y, int width, int height)
      {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
      }

      public IntRect(Int32Rect rect)
        : this(rect.X, rect.Y, rect.Width, rect.Height)
      {
      }
    }
  }
}
