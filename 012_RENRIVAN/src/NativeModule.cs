using System;
using System.Runtime.InteropServices;

/// <summary>
/// The module functions the decompiled wrappers call (the native side of this mixed-mode
/// library), written in C#: the C++ delete operator, and the HighGUI key wait used by
/// TestSupport.DebugWaitKey.
/// </summary>
internal static unsafe class NativeModule
{
  /// <summary>
  /// Frees a buffer that was allocated with Marshal.AllocHGlobal (the C++ sized delete).
  /// </summary>
  internal static void delete(void* ptr, ulong size)
  {
    Marshal.FreeHGlobal((IntPtr)ptr);
  }

  /// <summary>
  /// Waits for a key (cvWaitKey): up to delayMs milliseconds, or without limit for 0 or less.
  /// Returns the key's character, or -1 when no key came or there is no console to read from.
  /// </summary>
  internal static int cvWaitKey(int delayMs)
  {
    try
    {
      if (Console.IsInputRedirected)
        return -1;
      var start = DateTime.Now;
      while (!Console.KeyAvailable)
      {
        if (delayMs > 0 && (DateTime.Now - start).TotalMilliseconds >= delayMs)
          return -1;
        System.Threading.Thread.Sleep(10);
      }
      return Console.ReadKey(true).KeyChar;
    }
    catch (InvalidOperationException)
    {
      return -1;
    }
  }
}
