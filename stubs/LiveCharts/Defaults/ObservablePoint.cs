// Stand-in for LiveCharts.Defaults.ObservablePoint (LiveCharts): an x, y point that reports its
// changes.
using System.ComponentModel;

namespace LiveCharts.Defaults
{
    public class ObservablePoint : INotifyPropertyChanged
    {
        private double mX;
        private double mY;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservablePoint()
        {
        }

        public ObservablePoint(double x, double y)
        {
            mX = x;
            mY = y;
        }

        public double X
        {
            get { return mX; }
            set { mX = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(X))); }
        }

        public double Y
        {
            get { return mY; }
            set { mY = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Y))); }
        }
    }
}
