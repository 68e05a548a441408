using MathNet.Numerics;
using System.Runtime.InteropServices;

namespace RENRIVAN.ImageReconstruct
{
    /// <summary>
    /// The native side of the reconstruction module, written in C#: set-up and the memory the
    /// matrices live in.
    /// </summary>
    internal static unsafe class NativeModule
    {
        /// <summary>
        /// The transforms run on Math.NET's managed Fourier provider.
        /// </summary>
        public static void Reconstruct_Constructor()
        {
            Control.UseManaged();
        }

        public static void* @new(ulong size)
        {
            return Marshal.AllocHGlobal(new System.IntPtr((long)size)).ToPointer();
        }

        public static void delete(void* pointer, ulong size)
        {
            Marshal.FreeHGlobal(new System.IntPtr(pointer));
        }
    }
}
