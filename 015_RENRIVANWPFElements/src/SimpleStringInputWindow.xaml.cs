/*
 * A small window for editing one string. Text is bound through a DataContext set to the window
 * itself, and after the window closes the caller reads Text and Cancelled. Return or btnOK_Click
 * accepts; Escape, btnClose_Click or losing activation cancels. Ok and Cancel share the mIsClosing
 * guard, so only the first of them takes effect.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.WPFElements
{
    public partial class SimpleStringInputWindow : Window, INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Once this is set, a later event, such as deactivation during closing, cannot mark an
        /// accepted result as cancelled or call Close again.
        /// </summary>
        private bool mIsClosing = false;
        private string mText;
        private bool mCancelled = false;
        #endregion

        #region Public Properties
        public string Text
        {
            get
            {
                return mText;
            }
            set
            {
                mText = value;
                NotifyPropertyChanged("Text");
            }
        }

        public bool Cancelled
        {
            get
            {
                return mCancelled;
            }
        }
        #endregion

        public SimpleStringInputWindow(string text)
        {
            // The field is set directly, before InitializeComponent and DataContext, so the
            // bindings read the starting value without any change notification.
            mText = text;
            InitializeComponent();
            this.DataContext = this;

            this.Deactivated += (s, e) =>
            {
                Cancel();
            };

            this.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    Ok();
                }
                else if (e.Key == Key.Escape)
                {
                    Cancel();
                }
            };

            this.Loaded += (s, e) =>
                {
                    // Selecting the whole starting text lets typing replace it at once.
                    txtBox.SelectAll();
                    txtBox.Focus();
                };

            // The window opens at the DPI-scaled mouse position.
            WindowUtils.PositionWindow(this, MouseUtils.GetMousePositionDPIScaled());
        }

        void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Ok();
        }

        void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        void Ok()
        {
            if (!mIsClosing)
            {
                mIsClosing = true;
                Close();
            }
        }

        void Cancel()
        {
            if (!mIsClosing)
            {
                mCancelled = true;
                mIsClosing = true;
                Close();
            }
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String strPropertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
            }
        }
        #endregion
    }
}
