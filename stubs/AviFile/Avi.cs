// Stand-in for AviFile.Avi (the AviFile library's declarations of the Windows AVIFile API): the
// compression options structure and the FOURCC helper that 002 uses.
namespace AviFile
{
    public static class Avi
    {
        public struct AVICOMPRESSOPTIONS
        {
            public uint fccType;
            public uint fccHandler;
            public uint dwKeyFrameEvery;
            public uint dwQuality;
            public uint dwBytesPerSecond;
            public uint dwFlags;
            public System.IntPtr lpFormat;
            public uint cbFormat;
            public System.IntPtr lpParms;
            public uint cbParms;
            public uint dwInterleaveEvery;
        }

        /// <summary>
        /// The four-character code as the OS packs it: the first character in the lowest byte.
        /// </summary>
        public static int mmioStringToFOURCC(string sz, int uFlags)
        {
            int code = 0;
            for (int i = 0; i < 4; i++)
            {
                char c = i < sz.Length ? sz[i] : ' ';
                code |= (byte)c << (8 * i);
            }
            return code;
        }
    }
}
