/*
 * Wraps a native panorama builder: it registers input images under integer handles, answers the
 * builder's callbacks for image release, progress and cancellation, and frees the builder on
 * disposal. AddInputImage stores each image under the handle the native side returns, and
 * GetInputImagesUsed and BuilderReleaseImage look images up by that handle. Dispose and the
 * finalizer both end in FreeUnmanagedResources, which nulls the pointer so a second call does
 * nothing.
 */
using System;
using System.Collections.Generic;
using RENRIVAN.Common;
using RENRIVAN.ImageProcessing;


namespace RENRIVAN.ImageApplications.Stitching
{
    public partial class PanoramaBuilder : IDisposable
    {
        /// <summary>
        /// When true, every AddInputImage also asks the native builder to prepare its job straight
        /// away.
        /// </summary>
        bool mDoPrepareWorkOnAdd = false;
        public bool DoPrepareWorkOnAdd
        {
            // NOLINTNEXTLINE
            get { return mDoPrepareWorkOnAdd; }
            // NOLINTNEXTLINE
            set
            {
                mDoPrepareWorkOnAdd = value;
            }
        }

        unsafe Builder* mBuilder;

        // Dictionary mapping handles to IPInputImages.
        readonly Dictionary<int, IPInputImage> mImages;

        // The image added last, so we know if any other images have been released.
        IPInputImage mLastAddedImage;

        // Tracking cancellation.
        RENRIVAN.Common.ProgressGenerator mProgressGenerator;
        System.Threading.CancellationToken mCancellationToken;

        // Callback delegates.
        GetImageForBuilderDelegate mGetImageDel;
        BuilderReleaseImageDelegate mReleaseImageDel;
        ProgressReportValueDelegate mProgressReportValueDel;
        ProgressReportStringDelegate mProgressReportStringDel;
        ShouldCancelDelegate mShouldCancelDel;


        // Free unmanaged resources
        // NOLINTNEXTLINE
        private unsafe void FreeUnmanagedResources()
        {
            // Deletes the native builder, frees its memory block, then clears the pointer; the
            // null check makes repeated calls do nothing.
            if (mBuilder != null)
            {
                CppInterface.builderDelete(mBuilder);
                CppInterface.my_free(mBuilder, 168UL);
                mBuilder = null;
            }
            GC.KeepAlive(this);
        }

        // Callback functions.

        // NOLINTNEXTLINE
        public unsafe void AddInputImage(IPInputImage image, int gridRow, int gridCol)
        {

            int handle = CppInterface.builderAddInputImage(mBuilder, gridRow, gridCol);

            // Indexer assignment, so a handle returned twice maps to the image added last instead
            // of throwing.
            mImages[handle] = image;
            if(mDoPrepareWorkOnAdd)
                CppInterface.builderPrepareJob(mBuilder);

            GC.KeepAlive(this);
        }

        // NOLINTNEXTLINE
        public void AddInputImage(IPInputImage image)
        {
            AddInputImage(image, -1, -1);
        }
        // NOLINTNEXTLINE
        public unsafe List<IPInputImage> GetInputImagesUsed()
        {
            var res = new List<IPInputImage>();
            foreach (KeyValuePair<int, IPInputImage> pair in mImages)
            {
                int handle = pair.Key;
                IPInputImage image = pair.Value;
                // Returns only the images whose handle the native builder reports as used, in
                // dictionary enumeration order.
                if (CppInterface.builderInputImageIsUsed(mBuilder, handle))
                    res.Add(image);
            }
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Linear search by reference identity rather than Equals; returns -1 when the image was
        /// never added.
        /// </summary>
        int GetHandleForImage(IPInputImage image)
        {
            foreach(KeyValuePair<int, IPInputImage> pair in mImages)
            {
                if(ReferenceEquals(pair.Value, image))
                {
                    int handle = pair.Key;
                    // NOLINTNEXTLINE
                    GC.KeepAlive(this);
                    return handle;
                }
            }

            // NOLINTNEXTLINE
            GC.KeepAlive(this);
            return -1;
        }

        void BuilderReleaseImage(int handle)
        {
            // Handles with no registered image are ignored.
            if (mImages.ContainsKey(handle))
                mImages[handle].Release();
            GC.KeepAlive(this);
        }

        // NOLINTNEXTLINE
        bool BuilderShouldCancel()
        {
            // A default CancellationToken never reports cancellation, so the builder runs to
            // completion unless a real token was set.
            bool tbr = mCancellationToken.IsCancellationRequested;
            GC.KeepAlive(this);
            return tbr;
        }

        void BuilderProgressValue(int value)
        {
            // Read into a local once so the null check and Report use the same reference.
            var bp = mProgressGenerator;
            if (bp != null)
                bp.Report(value);

            GC.KeepAlive(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            FreeUnmanagedResources();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~PanoramaBuilder()
        {
            Dispose(false);
        }
    }
}
