using OpenTK;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using System;

namespace RENRIVAN.HstudioNG.Utilities
{
    public static class OpenGLSupport
    {
        /// <summary>
        /// Safely query GL support by way of created a temporary context and query the version number
        /// </summary>
        /// <param name="glinfo">Output info string on success, error info otherwise</param>
        /// <returns>True if GL that satisfy app requirements are supported</returns>
        public static bool QueryGLSupport(out string glinfo)
        {
            glinfo = String.Empty;
            GLControl gl = null;
            try
            {
                gl = new GLControl();
                gl.MakeCurrent();
                string s = GL.GetString(StringName.Version);
                // The major version is taken from the first character only. For example, "4.6.0"
                // gives 4.
                int major = (int)Char.GetNumericValue(s[0]);
                Char.GetNumericValue(s[2]);

                // HAL instance frequently fails to create OpenGL context, causing a crash
                // Check the device and query the created pixel format descriptor
                IntPtr hWndDC = (IntPtr)gl.WindowInfo.GetType().GetProperty("DeviceContext").GetValue(gl.WindowInfo);
                int pixelFormat = GDIPixelFormatQuery.GetPixelFormat(hWndDC);
                GDIPixelFormatQuery.PixelFormatDescriptor pfd = GDIPixelFormatQuery.GetPixelFormatDescriptor(hWndDC, pixelFormat);

                // Formats without the generic flag are labelled "Accelerated". Generic ones are
                // labelled "Generic Accelerated" or plain "Generic", and the return below rejects
                // plain "Generic".
                glinfo = GL.GetString(StringName.Renderer) + ", " + GL.GetString(StringName.Vendor) + ", " + GL.GetString(StringName.Version) +
                         ", GDI pixel format " + pixelFormat + " (" + (pfd.dwFlags.HasFlag(GDIPixelFormatQuery.PFDBitFlag.PFD_GENERIC_FORMAT) ?
                            (pfd.dwFlags.HasFlag(GDIPixelFormatQuery.PFDBitFlag.PFD_GENERIC_ACCELERATED) ? "Generic Accelerated" : "Generic") : "Accelerated") + ")";

                // Ensure Open GL 2.0 or greater
                // Ensure HW accelerated if not able to detect
                return (major >= 2 && (!pfd.dwFlags.HasFlag(GDIPixelFormatQuery.PFDBitFlag.PFD_GENERIC_FORMAT) || pfd.dwFlags.HasFlag(GDIPixelFormatQuery.PFDBitFlag.PFD_GENERIC_ACCELERATED)));
            }
            catch (Exception e)
            {
                // Any failure, including context creation, reports no support, with the exception
                // text as glinfo.
                glinfo = e.ToString();
                return false;
            }
            finally
            {
                // The temporary control is disposed whether the query succeeded or threw.
                gl?.Dispose();
            }
        }
    }
}
