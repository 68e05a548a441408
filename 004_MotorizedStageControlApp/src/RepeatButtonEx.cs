/*
 * Extends a repeat button so that a bound ShowPressed flag can force the pressed look, and copies
 * the read-only pressed state into the settable IsPressedEx property. Both of these happen in
 * OnPropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MotorizedStageControlApp
{
    public class RepeatButtonEx : RepeatButton
    {
        /// <summary>
        /// Set only when ShowPressed, not the user, pressed the button, so clearing ShowPressed
        /// releases only a press that this class caused.
        /// </summary>
        private bool pressedByShowPressed;

        public static readonly DependencyProperty ShowPressedProperty = DependencyProperty.Register("ShowPressed", typeof(bool),
            typeof(RepeatButtonEx), new PropertyMetadata(false));

        public bool ShowPressed
        {
            get { return (bool)GetValue(ShowPressedProperty); }
            set { SetValue(ShowPressedProperty, value); }
        }

        public static readonly DependencyProperty IsPressedExProperty = DependencyProperty.Register("IsPressedEx", typeof(bool),
            typeof(RepeatButtonEx), new PropertyMetadata(false));

        public bool IsPressedEx
        {
            get { return (bool)GetValue(IsPressedExProperty); }
            set { SetValue(IsPressedExProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ReferenceEquals(e.Property, IsPressedProperty))
            {
                // Setting IsPressed further down re-enters this method through this branch, so
                // IsPressedEx also follows presses forced by ShowPressed.
                IsPressedEx = IsPressed;
                return;
            }
            if (ReferenceEquals(e.Property, ShowPressedProperty))
            {
                // If the user is already holding the button, no flag is set, so turning
                // ShowPressed off later leaves the real press alone.
                if (ShowPressed && !IsPressed)
                {
                    pressedByShowPressed = true;
                    IsPressed = true;
                }
                if (!ShowPressed && pressedByShowPressed)
                {
                    pressedByShowPressed = false;
                    IsPressed = false;
                }
            }
        }
    }

}
