/*
 * Holds the optional treatment, dose and control assigned to a position, and exposes flags that
 * tell which of them are set.
 */
using RENRIVAN.HstudioNG.UI.Framework;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    public class VMPositionOwner : UIBase.VMBase
    {
        /// <summary>
        /// True only when the treatment, dose and control are all null.
        /// </summary>
        public bool HasNone => !HasTreatment && !HasDose && !HasControl;
        public bool HasTreatment => Treatment != null;
        public bool HasDose => Dose != null;
        public bool HasControl => Control != null;

        VMTreatment mTreatment;
        public VMTreatment Treatment
        {
            get => mTreatment;
            set
            {
                // The Has flags are computed, so they are announced again here, but only when
                // SetProperty reports a change. HasNone depends on all three values, so each
                // setter raises it too.
                if (SetProperty(ref mTreatment, value))
                {
                    NotifyPropertyChanged(nameof(HasTreatment));
                    NotifyPropertyChanged(nameof(HasNone));
                }

            }
        }
        VMDose mDose;
        public VMDose Dose
        {
            get => mDose;
            set
            {
                if (SetProperty(ref mDose, value))
                {
                    NotifyPropertyChanged(nameof(HasDose));
                    NotifyPropertyChanged(nameof(HasNone));
                }
            }
        }
        VMControl mControl;
        public VMControl Control
        {
            get => mControl;
            set
            {
                if (SetProperty(ref mControl, value))
                {
                    NotifyPropertyChanged(nameof(HasControl));
                    NotifyPropertyChanged(nameof(HasNone));
                }
            }
        }


    }
}
