using System.Collections.ObjectModel;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// An editable control of a conditions and doses setup: name, hue and wells.
    /// </summary>
    public class VMControl : VMBase
    {
        private string mName;
        private double mWellHue;
        private bool mIsHighlighted;

        public string Name
        {
            get { return mName; }
            set { SetProperty(ref mName, value); }
        }

        /// <summary>
        /// Hue on the 0–240 scale of HSLColor.
        /// </summary>
        public double WellHue
        {
            get { return mWellHue; }
            set { if (SetProperty(ref mWellHue, value)) NotifyPropertyChanged(nameof(Color)); }
        }

        public Color Color => new HSLColor(WellHue, 200, 130).ToColor();

        public ObservableCollection<VMWell> Wells { get; } = new ObservableCollection<VMWell>();

        public bool IsHighlighted
        {
            get { return mIsHighlighted; }
            set { SetProperty(ref mIsHighlighted, value); }
        }

        public VMControl()
        {
        }

        /// <summary>
        /// A copy to edit; CopyTo writes it back.
        /// </summary>
        public VMControl(VMControl control)
        {
            control.CopyTo(this);
        }

        public void CopyTo(VMControl target)
        {
            target.Name = Name;
            target.WellHue = WellHue;
            target.Wells.Clear();
            foreach (var well in Wells)
            {
                target.Wells.Add(well);
            }
        }
    }
}
