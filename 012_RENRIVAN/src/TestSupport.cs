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
          NativeModule.cvWaitKey(0);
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

        // Formats a Stopwatch tick count as milliseconds, e.g. " 12.345 ms".
        public static string TimeString(long t)
        {
          return " " + (t * 1000.0 / Stopwatch.Frequency).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " ms";
        }
      }
    }
  }
}
