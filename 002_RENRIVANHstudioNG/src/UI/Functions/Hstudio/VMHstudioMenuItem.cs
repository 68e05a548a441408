/*
 * Provides a bindable menu item for a hierarchical menu. Command is a dependency property,
 * EmptyCommandHeader supplies text for items built without a command, MenuItems holds child items,
 * and IsEnabled and IsSeparator control state. IsEnabled changes are reported through
 * INotifyPropertyChanged.
 */
using RENRIVAN.WPFElements;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMHstudioMenuItem : DependencyObject, INotifyPropertyChanged
    {
        public static readonly DependencyProperty CommandProperty =
    DependencyProperty.Register("Command", typeof(RelayCommand), typeof(VMHstudioMenuItem));

        public RelayCommand Command
        {
            get { return (RelayCommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
        /// <summary>
        /// Set only by the string constructor; otherwise it stays null.
        /// </summary>
        private string mEmptyCommandHeader;

        #region Members
        /// <summary>
        /// Created once per item and never replaced, so bindings can hold on to the same
        /// collection.
        /// </summary>
        private ObservableCollection<VMHstudioMenuItem> mMenuItems = new ObservableCollection<VMHstudioMenuItem>();
        private bool mIsEnabled = true;
        #endregion Members

        public VMHstudioMenuItem()
        {

        }
        public VMHstudioMenuItem(string header)
        {
            mEmptyCommandHeader = header;
        }

        public VMHstudioMenuItem(RelayCommand command)
        {
            Command = command;
        }

        public string EmptyCommandHeader
        {
            get { return mEmptyCommandHeader; }
        }
        public ObservableCollection<VMHstudioMenuItem> MenuItems
        {
            get { return mMenuItems; }
        }

        public bool IsSeparator { get; set; }

        public bool IsEnabled
        {
            get { return mIsEnabled; }
            set
            {
                // PropertyChanged is raised on every assignment, even when the value is unchanged.
                mIsEnabled = value;
                NotifyPropertyChanged("IsEnabled");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string strPropertyName)
        { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName)); } }
    }
}
