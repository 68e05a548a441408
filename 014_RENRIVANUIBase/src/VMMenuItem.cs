/*
 * Menu entry view model with a header, command, optional check state and a tree of child entries.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RENRIVAN.Common;

namespace RENRIVAN.UIBase
{
    public class VMMenuItem : NotifyPropertyBase
    {
        public ObservableCollection<VMMenuItem> Children { get; }

        public ICommand Command { get; set; }

        public bool IsCheckable { get; set; }

        private bool mIsChecked = false;

        public bool IsChecked
        {
            get { return mIsChecked; }
            // Only IsChecked raises change notifications; the other settable properties are plain
            // auto-properties.
            set { SetProperty(ref mIsChecked, value); }
        }

        public bool StayOpenOnClick { get; set; }

        public virtual string Header
        {
            get; set;
        }

        public VMMenuItem() : base()
        {
            // Children is get-only and created in both constructors, so it is never null and never
            // replaced.
            Children = new ObservableCollection<VMMenuItem>();
        }

        public VMMenuItem(string header) : base()
        {
            Children = new ObservableCollection<VMMenuItem>();
            Header = header;
        }
    }
}
