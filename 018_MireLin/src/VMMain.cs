using System.ComponentModel;

namespace MireLin
{
    /// <summary>
    /// View model of the main window. The window's parameter panels bind to the model through
    /// Model; StateInfo is the state line the window sets.
    /// </summary>
    public class VMMain : INotifyPropertyChanged
    {
        private string mStateInfo = "";

        public ModelMain Model
        {
            get { return App.modelMain; }
        }

        public string StateInfo
        {
            get { return mStateInfo; }
            set
            {
                mStateInfo = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StateInfo"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
