/*
 * Entry point: builds the App, calls InitializeComponent before Run, and runs it on a
 * single-threaded apartment thread.
 */
using System;

namespace MotorizedStageControlApp
{
  public static class Start
  {
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    private static extern bool SetDllDirectory(string lpPathName);

    [STAThread]
    [System.Diagnostics.DebuggerNonUserCode()]
    public static void Main(string[] args)
    {
      App app = new App();
      app.InitializeComponent();
      app.Run();
    }
  }
}
