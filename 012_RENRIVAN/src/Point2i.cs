/*
 * A mutable pair of integer coordinates whose text form is "(x,y)".
 */
namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace OpenGL
    {
      public struct Point2i
      {
        public int x, y;

        public override string ToString()
        {
          return "(" + x + "," + y + ")";
        }
      }
    }
  }
}
