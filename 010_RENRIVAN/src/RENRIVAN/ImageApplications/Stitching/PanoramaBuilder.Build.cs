using System;
using System.Collections.Generic;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Stitching
{
    // Construction, the build and its result.
    public partial class PanoramaBuilder
    {
        public unsafe PanoramaBuilder()
        {
            mImages = new Dictionary<int, IPInputImage>();
            mGetImageDel = GetImageForBuilder;
            mReleaseImageDel = BuilderReleaseImage;
            mProgressReportValueDel = BuilderProgressValue;
            mProgressReportStringDel = BuilderProgressString;
            mShouldCancelDel = BuilderShouldCancel;
            mBuilder = CppInterface.builderNew(mGetImageDel, mReleaseImageDel, mProgressReportValueDel, mProgressReportStringDel, mShouldCancelDel);
        }

        /// <summary>
        /// Places the input images: each pair's offset is measured (normalised correlation of the
        /// overlap, coarse to fine), and the images joined by the best matches
        /// get positions in one panorama. Images that match none are not used. Returns whether
        /// any image was placed; a cancel throws OperationCanceledException.
        /// </summary>
        public unsafe bool Build(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            mCancellationToken = cancel;
            mProgressGenerator = new ProgressGenerator(progress);
            try
            {
                bool built = CppInterface.builderRun(mBuilder);
                cancel.ThrowIfCancellationRequested();
                return built;
            }
            finally
            {
                mProgressGenerator = null;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The size of the panorama the last Build made.
        /// </summary>
        public unsafe IntSize PanoramaSize
        {
            get { return CppInterface.builderGetPanoramaSize(mBuilder); }
        }

        /// <summary>
        /// Where an input image lies in the panorama; throws ArgumentException for an image the
        /// last Build did not use.
        /// </summary>
        public unsafe IntRect GetInputImageRect(IPInputImage image)
        {
            int handle = GetHandleForImage(image);
            if (handle < 0 || !CppInterface.builderInputImageIsUsed(mBuilder, handle))
                throw new ArgumentException("The image is not part of the panorama");
            return CppInterface.builderGetInputImageRect(mBuilder, handle);
        }

        IPImage GetImageForBuilder(int handle)
        {
            IPInputImage image;
            return mImages.TryGetValue(handle, out image) ? image.Use() : null;
        }

        void BuilderProgressString(string text)
        {
            var bp = mProgressGenerator;
            if (bp != null)
                bp.Report(text);
        }
    }
}
