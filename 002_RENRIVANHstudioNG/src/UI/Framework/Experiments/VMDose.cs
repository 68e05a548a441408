/*
 * Holds one dose value and its wells for a condition. It keeps the model Dose it was read from and
 * a link to its parent VMCondition, and its colour follows that condition.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// One dose of a condition and the wells that got it.
    /// </summary>
    public class VMDose : VMBase
    {
        private double mValue;
        private bool mIsHighlighted;

        public Dose Model { get; }
        /// <summary>
        /// Color reads through this link. The setter is internal, so only code in this assembly can
        /// move a dose to another condition.
        /// </summary>
        public VMCondition Condition { get; internal set; }

        public double Value
        {
            get { return mValue; }
            set { SetProperty(ref mValue, value); }
        }

        public ObservableCollection<VMWell> Wells { get; } = new ObservableCollection<VMWell>();

        /// <summary>
        /// The colour is gray when the dose has no condition.
        /// </summary>
        public Color Color => Condition?.Color ?? Colors.Gray;

        public bool IsHighlighted
        {
            get { return mIsHighlighted; }
            set { SetProperty(ref mIsHighlighted, value); }
        }

        public VMDose(Dose model, VMCondition condition)
        {
            Model = model;
            Condition = condition;
            // Only the field is set from the model. Edits to Value never reach the Dose model;
            // VMConditionsAndDoses.ToModel reads Value instead.
            mValue = model.DoseValue;
        }
    }
}
