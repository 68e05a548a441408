using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// An editable condition: title, unit, hue, its control and its doses. Its wells are those of
    /// its doses; a change of the doses or their wells is raised as a Wells change.
    /// </summary>
    public class VMCondition : VMBase
    {
        private string mTitle;
        private string mUnit;
        private double mWellHue;
        private VMControl mControl;

        /// <summary>
        /// The condition this view model was loaded from, or a new one.
        /// </summary>
        public Condition Model { get; }

        public string Title
        {
            get { return mTitle; }
            set { SetProperty(ref mTitle, value); }
        }

        public string Unit
        {
            get { return mUnit; }
            set { SetProperty(ref mUnit, value); }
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

        public VMControl Control
        {
            get { return mControl; }
            set { SetProperty(ref mControl, value); }
        }

        public ObservableCollection<VMDose> Doses { get; } = new ObservableCollection<VMDose>();

        public List<VMWell> Wells => Doses.SelectMany(d => d.Wells).ToList();

        public VMCondition(double wellHue)
            : this(new Condition())
        {
            WellHue = wellHue;
        }

        /// <summary>
        /// A copy to edit, with the same doses; CopyTo writes it back.
        /// </summary>
        public VMCondition(VMCondition condition)
            : this(condition.Model)
        {
            condition.CopyTo(this);
        }

        public VMCondition(Condition model)
        {
            Model = model;
            Doses.CollectionChanged += HandleDosesChanged;
        }

        public void CopyTo(VMCondition target)
        {
            target.Title = Title;
            target.Unit = Unit;
            target.WellHue = WellHue;
            target.Control = Control;
            target.Doses.Clear();
            foreach (var dose in Doses)
            {
                target.Doses.Add(dose);
            }
        }

        private void HandleDosesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (VMDose dose in e.NewItems ?? new VMDose[0])
            {
                dose.Condition = this;
                dose.Wells.CollectionChanged += HandleDoseWellsChanged;
            }
            foreach (VMDose dose in e.OldItems ?? new VMDose[0])
            {
                dose.Wells.CollectionChanged -= HandleDoseWellsChanged;
            }
            NotifyPropertyChanged(nameof(Wells));
        }

        private void HandleDoseWellsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyPropertyChanged(nameof(Wells));
        }
    }
}
