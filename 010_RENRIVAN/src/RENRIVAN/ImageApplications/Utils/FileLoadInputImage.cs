/*
 * An image source that loads a file's image on first use and frees its native pixel buffer on
 * release, unless it was created to retain it; after a release, the next Use loads it again.
 */
using System;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Utils  
{
    public partial class FileLoadInputImage : IPInputImage, IDisposable
    {
        string mPath;
        /// <summary>
        /// When true, Release keeps the loaded image until disposal.
        /// </summary>
        bool mRetain;
        IPImage mImage;


        // NOLINTNEXTLINE
        public FileLoadInputImage(string path, bool retain)
        {
            mPath = path;
            mRetain = retain;
            mImage = null;
        }

        // NOLINTNEXTLINE
        public override IPImage Use()
        {
            if (mImage == null)
            {
                Load();
            }
            return mImage;
        }

        // NOLINTNEXTLINE
        public override void Release()
        {
            if (!mRetain)
            {
                Unload();
            }
        }

        // NOLINTNEXTLINE
        private unsafe void Unload()
        {
            var image = mImage;
            if (image != null)
            {
                // Frees the native pixel buffer, then clears Data and the field so that Use
                // reloads and a second Unload does nothing.
                CppInterface.my_free(image.Data.ToPointer());
                mImage.Data = IntPtr.Zero;
                mImage = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Unload();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~FileLoadInputImage()
        {
            Dispose(false);
        }
    }
}
