using System;
using System.Linq;
using RENRIVAN.ImageProcessing.MachineLearning;
using RENRIVAN.ImageProcessing.Feature;

namespace RENRIVAN.ImageApplications.ImageQuality
{
    /// <summary>
    /// Owns mTreeModel and releases it on Dispose.
    /// </summary>
    public partial class ImageQualityClassifier : IDisposable
    {
        RandomTreeModel mTreeModel = null;

        // Zfeatures should have the same length
        double[] mAverages = null;
        double[] mStds = null;

        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        private void FreeManagedResources()
        {
            // Clean up managed code here
            if (mTreeModel != null)
            {
                // Cleared after disposing so a second Dispose call skips it.
                mTreeModel.Dispose();
                mTreeModel = null;
            }
        }

        private void FreeUnmanagedResources()
        {
        }

        /// <summary>
        /// Only the managed model is released when called with true; the false path frees nothing.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Release disposable objects used by this instance here.
                FreeManagedResources();

            }

            // Release unmanaged resources. If disposing is false, 
            // only the following code is executed.
            FreeUnmanagedResources();
        }

        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
	}
}
