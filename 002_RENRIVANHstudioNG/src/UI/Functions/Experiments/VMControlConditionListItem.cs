/*
 * Wraps either one control or one condition as a single row of the setup list. The constructor
 * used decides which, and IsControl is true exactly when Control is set. Each constructor
 * subscribes to the wrapped object and turns its changes into Title or Wells notifications, so a
 * bound row refreshes without the owner re-adding it.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMControlConditionListItem : UIBase.VMBase
    {
        #region Interface

        public Framework.VMControl Control { get; }
        public Framework.VMCondition Condition { get; }

        public bool IsControl
        {
            get
            {
                return Control != null;
            }
        }

        public string Title
        {
            get
            {
                if (IsControl)
                {
                    return Control.Name;
                }
                else
                {
                    // Conditions are indented by four spaces and get the unit in brackets when it
                    // is set; for example, Title "Dose A" with Unit "mg" gives "    Dose A [mg]".
                    string title = "    " + Condition.Title;
                    if (string.IsNullOrEmpty(Condition.Unit) == false)
                    {
                        title += " [" + Condition.Unit + "]";
                    }
                    return title;
                }
            }
        }

        public bool IncompleteCondition
        {
            get
            {
                if(IsControl == false)
                {
                    // Only a condition item can be incomplete: it either has no control or has no
                    // doses.
                    if(Condition.Control == null || Condition.Doses.Count == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public List<Framework.VMWell> Wells
        {
            get
            {
                // Returns a new list on each read, filled from the wrapped object's Wells.
                return new List<Framework.VMWell>(IsControl ? Control.Wells : Condition.Wells);
            }
        }

        #endregion

        #region Construction

        public VMControlConditionListItem(Framework.VMControl control)
        {
            Control = control;
            // These anonymous handlers are never removed, so the wrapped object keeps this item
            // reachable for as long as the object lives.
            Control.PropertyChanged += delegate (object s, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(Framework.VMControl.Name))
                {
                    NotifyPropertyChanged(nameof(Title));
                }
            };
            // Any change to the control's wells collection re-announces Wells.
            Control.Wells.CollectionChanged += delegate (object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                NotifyPropertyChanged(nameof(Wells));
            };
        }

        public VMControlConditionListItem(Framework.VMCondition condition)
        {
            Condition = condition;
            // A condition item listens only to PropertyChanged for Wells, Unit and Title; unlike
            // the control case, no collection handler is attached.
            Condition.PropertyChanged += delegate (object s, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(Framework.VMCondition.Wells))
                {
                    NotifyPropertyChanged(nameof(Wells));
                }
                else if (e.PropertyName == nameof(Framework.VMCondition.Unit) || e.PropertyName == nameof(Framework.VMCondition.Title))
                {
                    NotifyPropertyChanged(nameof(Title));
                }
            };
        }

        #endregion

        /// <summary>
        /// Clears a condition's Control, which makes IncompleteCondition true; on a control item it
        /// does nothing. Title is not re-announced.
        /// </summary>
        public void RemoveConditonControl()
        {
            if (Condition != null)
            {
                Condition.Control = null;
                NotifyPropertyChanged(nameof(IncompleteCondition));
            }
        }
    }
}
