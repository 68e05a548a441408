/*
 * Base view model for a view, tracking its loading, closing and closed state and raising events
 * that ask the view to activate or close. Closing runs along two paths. The synchronous
 * OnViewClosing asks the overridable hook, while HandleViewClosingAsync runs the async hook and
 * always ends with the view marked closed. Subclasses extend behaviour through the protected
 * Internal hooks, which do nothing by default.
 */
using RENRIVAN.Common;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;

namespace RENRIVAN.UIBase
{
    public abstract class VMView : VMBase, IOnViewLoaded, IOnViewClosed, IOnViewClosing, IRequestActivateView, IRequestCloseView, IAsyncViewClosing
    {
        # region UI Control and Window Interaction 

        /// <summary>
        /// This flag guards HandleViewClosingAsync against running twice at once; IsClosing is the
        /// public state views bind to.
        /// </summary>
        protected bool mIsClosingAsync = false;
        protected bool mIsClosing = false;
        protected bool mIsClosed = false;

        private string mTitle = null;

        public event Action RequestActivateView;
        public event Action RequestCloseView;

        public bool IsClosing
        {
            get
            {
                return mIsClosing;
            }
            protected set
            {
                SetProperty(ref mIsClosing, value);
            }
        }

        public bool IsClosed
        {
            get
            {
                return mIsClosed;
            }
            protected set
            {
                SetProperty(ref mIsClosed, value);
            }
        }
        
        public virtual ICommand CloseViewCommand
        {
            get
            {
                return new RelayCommand(
                    _ => CloseView(),
                    _ => !IsClosing && !IsBusy);
            }
        }

        public string ViewTitle
        {
            get
            {
                return mTitle;
            }
            set
            {
                SetProperty(ref mTitle, value);
            }
        }

        public virtual void OnViewLoaded()
        {
            OnViewLoadedInternal();
        }
        
        public virtual void OnViewClosed()
        {
            IsClosing = false;
            IsClosed = true;
            OnViewClosedInternal();
        }

        public virtual bool OnViewClosing()
        {
            // While a close is already under way the hook is not asked again; the method returns
            // true only when the hook itself returns true.
            if (IsClosing) { return false; }
            if (OnViewClosingInternal()) { return true; }

            return false;
        }

        public virtual async Task HandleViewClosingAsync(bool silent = false)
        {
            // A second call during a running async close returns at once.
            if (mIsClosingAsync) { return; }
            IsClosing = true;
            mIsClosingAsync = true;

            try
            {
                await HandleViewClosingInternalAsync(silent);
            }
            catch
            { }
            finally
            {
                // The finally block runs even when the hook throws, whose exception is swallowed
                // above, so the view always ends as not closing and closed.
                mIsClosingAsync = false;
                IsClosing = false;
                IsClosed = true;
            }
        }

        public virtual void ActivateView()
        {
            if (IsClosing) { return; }

            RequestActivateView?.Invoke();
        }

        public virtual void CloseView(bool noPrevent = false)
        {
            if (IsClosing) { return; }

            // Setting IsClosing first makes OnViewClosing return false without asking the hook,
            // and blocks the close command and further CloseView calls.
            if (noPrevent)
            {
                IsClosing = true;
            }

            RequestCloseView?.Invoke();
        }

        protected virtual void OnViewLoadedInternal()
        { }

        protected virtual bool OnViewClosingInternal()
        { return false; }

        protected virtual Task HandleViewClosingInternalAsync(bool silent)
        { return Task.CompletedTask; }

        protected virtual void OnViewClosedInternal()
        { }

        #endregion
    }
}
