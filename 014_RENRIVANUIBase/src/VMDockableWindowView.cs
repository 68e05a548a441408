/*
 * Lets a view be shown either docked or in its own window through two independent flags,
 * visibility and windowed mode. The combined properties IsViewDocked, IsViewVisibleDocked and
 * IsViewVisibleWindowed are derived from those two flags and write back into them. Every real
 * change to either flag calls ShowOrHideWindow, which opens or activates a window through the
 * window service only when the view is both visible and windowed, and otherwise asks the service
 * to hide it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using RENRIVAN.WPFElements;

namespace RENRIVAN.UIBase
{
    public class VMDockableWindowView : VMView
    {
        # region Window handling

        protected object mViewOwner;
        protected IWindowService mWindowService;

        private bool mIsViewVisible = false;
        private bool mIsViewWindowed = false;

        public bool IsViewVisible
        {
            get
            {
                return mIsViewVisible;
            }
            set
            {
                // SetProperty returns true only on a real change, so setting the same value opens
                // or hides no window and raises no extra notifications.
                if (SetProperty(ref mIsViewVisible, value))
                {
                    ShowOrHideWindow();
                    NotifyPropertyChanged(nameof(IsViewVisibleDocked));
                    NotifyPropertyChanged(nameof(IsViewVisibleWindowed));
                }
            }
        }
        public bool IsViewWindowed
        {
            get
            {
                return mIsViewWindowed;
            }
            set
            {
                if (SetProperty(ref mIsViewWindowed, value))
                {
                    ShowOrHideWindow();
                    NotifyPropertyChanged(nameof(IsViewDocked));
                    NotifyPropertyChanged(nameof(IsViewVisibleDocked));
                    NotifyPropertyChanged(nameof(IsViewVisibleWindowed));
                }
            }
        }
        public bool IsViewDocked
        {
            get { return !IsViewWindowed; }
            set { IsViewWindowed = !value; }
        }
        public bool IsViewVisibleDocked
        {
            get
            {
                return IsViewVisible && IsViewDocked;
            }
            set
            {
                // Example: visible and windowed, then set to true: IsViewDocked = true hides the
                // window, and IsViewVisible is already true, so it changes nothing. Setting false
                // only hides, leaving the docked or windowed mode as it was.
                if (IsViewVisibleDocked && !value) { IsViewVisible = false; }
                else if (!IsViewVisibleDocked && value) { IsViewDocked = true; IsViewVisible = true; }
            }
        }
        public bool IsViewVisibleWindowed
        {
            get
            {
                return IsViewVisible && IsViewWindowed;
            }
            set
            {
                if (IsViewVisibleWindowed && !value) { IsViewVisible = false; }
                else if (!IsViewVisibleWindowed && value) { IsViewWindowed = true; IsViewVisible = true; }
            }
        }




        public ICommand ShowViewCommand
        {
            get
            {
                // A new RelayCommand is built on every read of the property.
                return new RelayCommand(
                    (p) =>
                    {
                        IsViewVisible = true;
                        // If the view was already visible the setter above did nothing, so this
                        // call is what brings an existing window forward.
                        ActivateWindowIfVisible();
                    });
            }
        }

        public ICommand HideViewCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        IsViewVisible = false;
                    });
            }
        }

        public ICommand ShowViewWindowedCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        IsViewVisibleWindowed = true;
                        ActivateWindowIfVisible();
                    });
            }
        }
        
        public ICommand ShowViewDockedCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        IsViewVisibleDocked = true;
                    });
            }
        }

        /// <summary>
        /// The owner is passed on to the window service whenever a window has to be created.
        /// </summary>
        public VMDockableWindowView(object windowOwner, IWindowService windowService)
        {
            mViewOwner = windowOwner;
            mWindowService = windowService;
        }
        
        public void HideWindow()
        {
            IsViewVisibleWindowed = false;
        }

        private void ShowOrHideWindow()
        {
            // Hide or show window handle
            if (IsViewVisible && IsViewWindowed)
            {
                // Show is called only when the service reports no existing window for this view;
                // the activate argument is passed along on that check.
                if (!mWindowService.HasWindow(this, activate: true))
                {
                    mWindowService.Show(this, mViewOwner);
                }
            }
            else
            {
                mWindowService.HideAndCloseChildren(this);
            }
        }

        private void ActivateWindowIfVisible()
        {
            if (IsViewVisible && IsViewWindowed)
            {
                mWindowService.HasWindow(this, activate: true);
            }
        }

        #endregion
    }
}
