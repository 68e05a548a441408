// Stand-in for OpenTK.GLControl (the OpenTK.GLControl assembly): the Windows Forms control that owns an
// OpenGL context. OpenGL is a renderer and is not rebuilt: this is a plain control without a GL context,
// so making it current and swapping its buffers do nothing.
using System;
using System.Windows.Forms;
using OpenTK.Platform;

namespace OpenTK
{
    public class GLControl : UserControl
    {
        /// <summary>
        /// Makes the control's GL context current on the calling thread; there is no context here.
        /// </summary>
        public void MakeCurrent()
        {
        }

        /// <summary>
        /// Shows the back buffer; there is no back buffer here.
        /// </summary>
        public void SwapBuffers()
        {
        }

        /// <summary>
        /// The platform window of the control; its DeviceContext is read by reflection. There is no
        /// device context here.
        /// </summary>
        public IWindowInfo WindowInfo { get; } = new StandInWindowInfo();

        private sealed class StandInWindowInfo : IWindowInfo
        {
            public IntPtr Handle => IntPtr.Zero;

            public IntPtr DeviceContext => IntPtr.Zero;

            public void Dispose()
            {
            }
        }
    }
}
