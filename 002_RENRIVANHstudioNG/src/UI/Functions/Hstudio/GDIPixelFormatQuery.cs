/*
 * Reads back which pixel format a Win32 device context currently uses and what that format
 * contains, through two gdi32 calls. GetPixelFormat yields the format index for a device handle,
 * and GetPixelFormatDescriptor takes that same handle and index and returns a filled copy of the
 * descriptor. Nothing is cached between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public static class GDIPixelFormatQuery
    {
        /// <summary>
        /// DescribePixelFormat writes at most nBytes into the struct and returns the highest format
        /// index the device supports, or 0 on failure.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DescribePixelFormat")]
        private static extern int DescribePixelFormatExtern(IntPtr hdc, int iPixelFormat, int nBytes, ref PixelFormatDescriptor lpPixelFormatDescriptor);

        [DllImport("gdi32.dll", EntryPoint = "GetPixelFormat")]
        private static extern int GetPixelFormatExtern(IntPtr hdc);

        [Flags]
        public enum PFDBitFlag : int
        {
            PFD_DRAW_TO_WINDOW = 0x00000004,
            PFD_DRAW_TO_BITMAP = 0x00000008,
            PFD_SUPPORT_GDI = 0x00000010,
            PFD_SUPPORT_OPENGL = 0x00000020,
            PFD_GENERIC_ACCELERATED = 0x00001000,
            PFD_GENERIC_FORMAT = 0x00000040,
            PFD_NEED_PALETTE = 0x00000080,
            PFD_NEED_SYSTEM_PALETTE = 0x00000100,
            PFD_DOUBLEBUFFER = 0x00000001,
            PFD_STEREO = 0x00000002,
            PFD_SWAP_LAYER_BUFFERS = 0x00000800,
            /// <summary>
            /// These values exceed int.MaxValue, so unchecked casts are needed; 0x80000000 becomes
            /// int.MinValue.
            /// </summary>
            PFD_DEPTH_DONTCARE = unchecked((int)0x20000000),
            PFD_DOUBLEBUFFER_DONTCARE = unchecked((int)0x40000000),
            PFD_STEREO_DONTCARE = unchecked((int)0x80000000),
            PFD_SWAP_COPY = 0x00000400,
            PFD_SWAP_EXCHANGE = 0x00000200,
            PFD_TYPE_RGBA = 0,
            PFD_TYPE_COLORINDEX = 1,
        }

        [Flags]
        public enum PFDPixelType : byte
        {
            PFD_TYPE_RGBA = 0,
            PFD_TYPE_COLORINDEX = 1
        }

        /// <summary>
        /// Field order and sizes must match the Win32 PIXELFORMATDESCRIPTOR, since the struct goes
        /// by ref to native code with the default sequential layout: 2+2+4 bytes, twenty
        /// single-byte fields, then three 4-byte masks, 40 bytes in all.
        /// </summary>
        public struct PixelFormatDescriptor
        {
            public ushort nSize;
            public ushort nVersion;
            public PFDBitFlag dwFlags;
            public PFDPixelType iPixelType;
            public byte cColorBits;
            public byte cRedBits;
            public byte cRedShift;
            public byte cGreenBits;
            public byte cGreenShift;
            public byte cBlueBits;
            public byte cBlueShift;
            public byte cAlphaBits;
            public byte cAlphaShift;
            public byte cAccumBits;
            public byte cAccumRedBits;
            public byte cAccumGreenBits;
            public byte cAccumBlueBits;
            public byte cAccumAlphaBits;
            public byte cDepthBits;
            public byte cStencilBits;
            public byte cAuxBuffers;
            public byte iLayerType;
            public byte bReserved;
            public UInt32 dwLayerMask;
            public UInt32 dwVisibleMask;
            public UInt32 dwDamageMask;
        }

        /// <summary>
        /// Returns the one-based index of the format set on the device context, or 0 when none has
        /// been set or the call fails.
        /// </summary>
        public static int GetPixelFormat(IntPtr device)
        {
            return GetPixelFormatExtern(device);
        }

        public static PixelFormatDescriptor GetPixelFormatDescriptor(IntPtr device, int pixelFormat)
        {
            PixelFormatDescriptor pfd = default(PixelFormatDescriptor);
            // The return value is not checked, so on failure the caller gets whatever the call
            // left in the zero-initialized struct.
            DescribePixelFormatExtern(device, pixelFormat, Marshal.SizeOf<PixelFormatDescriptor>(pfd), ref pfd);
            return pfd;
        }
    }
}
