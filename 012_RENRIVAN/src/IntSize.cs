namespace RENRIVAN
{
  namespace ImageProcessing
  {
    public struct IntSize
    {
      public int width, height;

      public IntSize(int width, int height)
      {
        this.width = width;
        this.height = height;
      }

      /// <summary>
      /// Number of pixels; 0 when either side is 0 or less.
      /// </summary>
      public int Area
      {
        get { return width > 0 && height > 0 ? width * height : 0; }
      }
    }
  }
}
