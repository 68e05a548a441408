/*
 * Forwards view requests from a view model to the view it is bound to. Attach hooks the view's
 * DataContextChanged event, and Connect moves the event handlers from the old view model to the
 * new one. Each request the model raises then calls the matching virtual On... method with the
 * attached view. Detach undoes this, so a view must be attached before any request can reach it.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace RENRIVAN.UIBase
{
    /// <summary>
    /// Connects a view to its view model: while the view's DataContext is an IViewController or
    /// IViewGrabber, the model's center, zoom and image requests are passed to the On... methods
    /// with the view. A derived class overrides the requests its view supports.
    /// </summary>
    public abstract class ViewBehaviors<T> where T : FrameworkElement
    {
        private T mView;
        private object mViewModel;

        /// <summary>
        /// Starts following the view's DataContext.
        /// </summary>
        public void Attach(T view)
        {
            mView = view;
            mView.DataContextChanged += HandleDataContextChanged;
            // DataContextChanged reports only later changes, so the DataContext already set is
            // connected here.
            Connect(mView.DataContext);
        }

        public void Detach()
        {
            // Calling Detach before Attach, or calling it twice, does nothing.
            if (mView != null)
            {
                mView.DataContextChanged -= HandleDataContextChanged;
                // Connect(null) unhooks the current view model's events before the view is
                // dropped.
                Connect(null);
                mView = null;
            }
        }

        protected virtual void OnViewCenter(T view)
        {
        }

        protected virtual void OnViewZoomIn(T view)
        {
        }

        protected virtual void OnViewZoomOut(T view)
        {
        }

        protected virtual BitmapSource OnViewGetImage(T view)
        {
            return null;
        }

        private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Connect(e.NewValue);
        }

        private void Connect(object viewModel)
        {
            // The handlers are taken off the old model first, so a replaced model no longer drives
            // this view, and setting the same model again does not subscribe it twice.
            if (mViewModel is IViewController oldController)
            {
                oldController.ViewCenter -= HandleViewCenter;
                oldController.ViewZoomIn -= HandleViewZoomIn;
                oldController.ViewZoomOut -= HandleViewZoomOut;
            }
            if (mViewModel is IViewGrabber oldGrabber)
            {
                oldGrabber.ViewGetImage -= HandleViewGetImage;
            }

            mViewModel = viewModel;

            if (mViewModel is IViewController controller)
            {
                controller.ViewCenter += HandleViewCenter;
                controller.ViewZoomIn += HandleViewZoomIn;
                controller.ViewZoomOut += HandleViewZoomOut;
            }
            if (mViewModel is IViewGrabber grabber)
            {
                grabber.ViewGetImage += HandleViewGetImage;
            }
        }

        private void HandleViewCenter(IViewController controller) => OnViewCenter(mView);

        private void HandleViewZoomIn(IViewController controller) => OnViewZoomIn(mView);

        private void HandleViewZoomOut(IViewController controller) => OnViewZoomOut(mView);

        /// <summary>
        /// The grabber gets null unless a derived class overrides OnViewGetImage.
        /// </summary>
        private BitmapSource HandleViewGetImage(IViewGrabber grabber) => OnViewGetImage(mView);
    }
}
