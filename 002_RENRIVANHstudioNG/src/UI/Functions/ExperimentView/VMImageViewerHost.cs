/*
 * Builds the experiment's image viewer lazily when the page is first activated, and rebuilds or
 * drops it when ResetView is called. IsLoading blocks overlapping loads, and a reset requested
 * during a load is deferred through mResetPending and replayed when the load finishes. A new
 * viewer replaces the old one only after it has initialized, and each replaced viewer is removed
 * as a child and disposed.
 */
using System;
using System.Threading.Tasks;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.ImageViewer;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
    public class VMImageViewerHost : VMViewPage, IDisposable
    {
        private VMExperiment mExperiment;
        private IStoredColorsets mColorsets;
        private IUIServices mUIServices;
        private bool mIsLoading;
        private bool mResetPending;

        public VMExperimentView ExperimentView { get; }
        public bool IsLoading
        {
            get => mIsLoading;
            private set => SetProperty(ref mIsLoading, value);
        }

        public VMImageView ImageViewer
        {
            get => mImageViewer;
            private set
            {
                if (SetProperty(ref mImageViewer, value))
                    NotifyPropertyChanged(nameof(HasImageViewer));
            }
        }
        private VMImageView mImageViewer;

        public bool HasImageViewer => ImageViewer != null;

        public VMImageViewerHost(VMExperimentView experimentView, VMExperiment experiment, IStoredColorsets colorsets, IUIServices uiServices)
        {
            ExperimentView = experimentView;
            mExperiment = experiment;
            mColorsets = colorsets;
            mUIServices = uiServices;
            // Starts a load on activation only if there is no viewer and none is loading; the task
            // is not awaited, and ReloadViewAsync reports its own errors.
            Page.Activated += () => {
                if (ImageViewer == null && !IsLoading) ReloadViewAsync();
            };
        }

        public void Dispose()
        {
            ImageViewer?.Dispose();
        }

        public void ResetView()
        {
            // A reset during a load is applied once that load ends.
            if (IsLoading)
            {
                mResetPending = true;
                return;
            }
            // An active page reloads at once; an inactive page drops its viewer so that the next
            // activation builds a fresh one.
            if (Page.IsActive)
            {
                ReloadViewAsync();
            }
            else if (ImageViewer != null)
            {
                RemoveChildView(ImageViewer);
                ImageViewer.Dispose();
                ImageViewer = null;
            }
        }

        private async Task ReloadViewAsync()
        {
            // Callers check IsLoading first, so reaching this line while loading means the call
            // order was broken.
            if (IsLoading)
                throw new InvalidOperationException();
            try
            {
                IsLoading = true;
                var imageViewer = new VMImageView(mExperiment, mColorsets, mUIServices);
                // The load always takes at least 500 ms, even when initialization finishes sooner.
                await Task.WhenAll(Task.Delay(500), imageViewer.InitializeAsync());
                // The old viewer is swapped out only after the new one has initialized, so a
                // failed load keeps the previous viewer.
                if (ImageViewer != null)
                {
                    RemoveChildView(ImageViewer);
                    ImageViewer.Dispose();
                }
                AddChildView(imageViewer);
                ImageViewer = imageViewer;
            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Image viewer", "The images of the experiment could not be shown.", ex.Message, MessageIcon.Error, this);
            }
            finally
            {
                IsLoading = false;
                // IsLoading is already false here, so the replayed ResetView runs instead of being
                // deferred again.
                if (mResetPending)
                {
                    mResetPending = false;
                    ResetView();
                }
            }
        }
    }
}
