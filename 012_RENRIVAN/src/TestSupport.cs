using System.Diagnostics;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace Utils
    {
      // Handy assortment of test support methods.
      public partial class TestSupport
      {
        public TestSupport()
        {
        }

        public static void DebugWaitKey()
        {
          Module1.aov(0);
        }

        // Prints text to the debugger output.
        public static void DebugString(string text)
        {
          Debug.WriteLine(text);
        }

        // Prints text followed by the formatted time to the debugger output.
        public static void DebugTimeString(
          string text, 
          long t)
        {
          // The text is followed directly by TimeString(t) with no separator.
          Debug.WriteLine(text + TimeString(t));
        }
      }
    }
  }
}
