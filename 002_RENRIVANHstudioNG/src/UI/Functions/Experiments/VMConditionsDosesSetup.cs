/*
 * Keeps a flat, display-ordered list of controls and conditions in step with a shared
 * VMConditionsAndDoses model, where each condition item sits after the control it references and
 * before the next control. The constructor builds that list from the model. The command handlers
 * open a control or condition page through mUIServices.Windows and wait for it to close; when the
 * page reports a ready result, they change the model and the list together. Each change first
 * raises ConfirmModifyingSetup, which can veto it. Helpers supply unused wells, a free control
 * name and an untaken hue, and well counts gate whether new items may be created.
 */
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// The constructor subscribes to ConditionsAndDoses.PropertyChanged, and Dispose removes that
    /// subscription.
    /// </summary>
    public class VMConditionsDosesSetup : VMBase
    {
        /// <summary>
        /// Hue step between successive condition colors in FindAvailableConditionHue; try number n
        /// starts from n times this value, before the modulo and scaling.
        /// </summary>
        private static double mConditionHueRotation = 222.4923;
        /// <summary>
        /// Hue step between successive control colors in FindAvailableControlHue.
        /// </summary>
        private static double mControlHueRotation = 137.5077;
        /// <summary>
        /// Offset added to every control hue before the modulo, so the first control gets (202.5 %
        /// 360) * 2/3 = 135.
        /// </summary>
        private static double mControlStartHue = 202.5;

        private IUIServices mUIServices;
        /// <summary>
        /// Unit handed to the condition page as its starting value: seeded from the first condition
        /// with a non-null unit, then replaced after each created condition.
        /// </summary>
        private string mLastUsedUnit;
        /// <summary>
        /// Handed on to every control and condition page opened from here and not read otherwise.
        /// </summary>
        private List<VMFramePosition> mExperimentFramePositions = new List<VMFramePosition>();
        private VMControlConditionListItem mSelectedControlCondition;

        /// <summary>
        /// Raised before an add, edit or delete; a false result cancels the change, and with no
        /// subscriber the change goes ahead. With several subscribers only the last return value
        /// counts, as with any multicast delegate.
        /// </summary>
        public event Func<bool> ConfirmModifyingSetup;

        #region

        public VMConditionsAndDoses ConditionsAndDoses { get; }
        public VMVesselConfiguration Vessel { get; }
        /// <summary>
        /// Flat display list: each control item is followed by the condition items that reference
        /// it, then comes the next control; conditions whose control is not found go at the end.
        /// </summary>
        public ObservableCollection<VMControlConditionListItem> ControlConditionCollection { get; }

        public VMControlConditionListItem SelectedControlCondition
        {
            get { return mSelectedControlCondition; }
            set
            {
                // SetProperty returns true only when the value actually changed, so the dependent
                // flags are re-announced only then.
                if (SetProperty(ref mSelectedControlCondition, value))
                {
                    NotifyPropertyChanged(nameof(IsControlConditionSelected));
                    NotifyPropertyChanged(nameof(CanCreateCondition));
                    NotifyPropertyChanged(nameof(ShowConditionCreationInfo));
                }
            }
        }

        /// <summary>
        /// True when fewer wells are assigned to items than the vessel has, counted through
        /// UsedWells.
        /// </summary>
        public bool AnyWellsEmpty { get { return UsedWells.Count < Vessel.Wells.Count; } }
        /// <summary>
        /// A new condition needs a selected control item (not a condition) and free wells;
        /// NewConditionAsync also uses this as its guard.
        /// </summary>
        public bool CanCreateCondition { get { return SelectedControlCondition != null && AnyWellsEmpty && SelectedControlCondition.IsControl; } }
        public bool ShowConditionCreationInfo
        {
            get
            {
                // Works out to AnyWellsEmpty and (nothing selected or a condition selected): with
                // free wells and a control selected it is false, since CanCreateCondition is true
                // then; with no free wells it is false in both branches.
                if (SelectedControlCondition != null && AnyWellsEmpty)
                {
                    return !SelectedControlCondition.IsControl;
                }
                else
                {
                    return AnyWellsEmpty;
                }
            }
        }
        public bool IsControlConditionSelected { get { return SelectedControlCondition != null; } }
        public bool ControlConditionsListHasItems { get { return ControlConditionCollection.Count > 0; } }

        /// <summary>
        /// Builds a new list on each read from the wells of every condition, then every control; a
        /// well listed under two items appears twice.
        /// </summary>
        public List<VMWell> UsedWells
        {
            get
            {
                List<VMWell> usedWells = new List<VMWell>();

                foreach (VMCondition condition in ConditionsAndDoses.Conditions)
                {
                    foreach (VMWell well in condition.Wells)
                    {
                        usedWells.Add(well);
                    }
                }
                foreach (VMControl control in ConditionsAndDoses.Controls)
                {
                    foreach (VMWell well in control.Wells)
                    {
                        usedWells.Add(well);
                    }
                }

                return usedWells;
            }
        }

        public List<VMFramePosition> ExperimentFramePositions
        {
            get
            {
                return mExperimentFramePositions;
            }
            set
            {
                SetProperty(ref mExperimentFramePositions, value);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each read of a command property builds a new RelayCommand; both create commands are
        /// enabled only while AnyWellsEmpty is true.
        /// </summary>
        public ICommand CreateNewControlCommand { get { return new RelayCommand(async p => await NewControlAsync(), p => AnyWellsEmpty); } }
        /// <summary>
        /// Its CanExecute tests only AnyWellsEmpty, so NewConditionAsync re-checks that a control
        /// is selected.
        /// </summary>
        public ICommand CreateNewConditionCommand { get { return new RelayCommand(async p => await NewConditionAsync(), p => AnyWellsEmpty); } }
        /// <summary>
        /// No CanExecute on the two delete commands; the handlers themselves return early when
        /// nothing is selected or the list is empty.
        /// </summary>
        public ICommand DeleteSelectedControlConditionCommand { get { return new RelayCommand(p => DeleteSelectedControlCondition()); } }
        public ICommand DeleteAllControlConditionsCommand { get { return new RelayCommand(p => DeleteAllControlConditions()); } }
        /// <summary>
        /// Sends a control item to EditSelectedControlAsync and a condition item to
        /// EditSelectedConditionAsync, then re-announces AnyWellsEmpty, because the edit may have
        /// changed which wells are assigned.
        /// </summary>
        public ICommand EditSelectedControlConditionCommand { get { return new RelayCommand(async p => { if (SelectedControlCondition != null) { if (SelectedControlCondition.IsControl) await EditSelectedControlAsync(); else await EditSelectedConditionAsync(); NotifyPropertyChanged(nameof(AnyWellsEmpty)); } }, p => SelectedControlCondition != null); } }

        #endregion

        #region Construction

        public VMConditionsDosesSetup(VMConditionsAndDoses conditionsAndDoses, VMVesselConfiguration vessel, IUIServices uiServices)
        {
            ConditionsAndDoses = conditionsAndDoses;
            Vessel = vessel;
            mUIServices = uiServices;

            ControlConditionCollection = new ObservableCollection<VMControlConditionListItem>();
            // Subscribed before the list is filled, so every Add and Insert below already raises
            // the dependent property notifications.
            ControlConditionCollection.CollectionChanged += HandleControlConditionListChanged;

            // Seeds mLastUsedUnit from the first condition, in model order, whose Unit is not
            // null; the field stays null when no condition has one.
            if (ConditionsAndDoses.HasConditions)
            {
                foreach (VMCondition condition in ConditionsAndDoses.Conditions)
                {
                    if (condition.Unit != null)
                    {
                        mLastUsedUnit = condition.Unit;
                        break;
                    }
                }
            }

            // All controls go in first, in model order, so the loop below can place each condition
            // relative to them.
            foreach (VMControl control in ConditionsAndDoses.Controls)
            {
                ControlConditionCollection.Add(new VMControlConditionListItem(control));
            }

            foreach (VMCondition condition in ConditionsAndDoses.Conditions)
            {
                Boolean foundMatch = false;
                int index = 0;
                // Finds the control item equal to this condition's Control, then the index of the
                // next control item after it. Example: with list [A, B], a condition of A gets
                // index 1, giving [A, c, B]; a second condition of A also stops at B, now at index
                // 2, so it lands after c and model order is kept.
                for (int i = 0; i < ControlConditionCollection.Count; i++)
                {
                    if (ControlConditionCollection.ElementAt(i).IsControl)
                    {
                        if (foundMatch)
                        {
                            index = i;
                            break;
                        }
                        else if (ControlConditionCollection.ElementAt(i).Control.Equals(condition.Control))
                        {
                            foundMatch = true;
                        }
                    }
                }
                // A real result can never be 0, because the match must come before the next
                // control; so 0 means there is no later control or no matching control, and the
                // item is appended at the end.
                if (index == 0)
                {
                    index = ControlConditionCollection.Count;
                }
                ControlConditionCollection.Insert(index, new VMControlConditionListItem(condition));
            }

            // Subscribed last; Dispose removes this subscription again.
            ConditionsAndDoses.PropertyChanged += HandleConditionAndDosesPropertyChanged;
        }

        /// <summary>
        /// Removes the PropertyChanged subscription, so the shared ConditionsAndDoses no longer
        /// references this object through its handler.
        /// </summary>
        public virtual void Dispose()
        {
            ConditionsAndDoses.PropertyChanged -= HandleConditionAndDosesPropertyChanged;
        }

        #endregion

        #region Event Handling

        private void HandleConditionAndDosesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void HandleControlConditionListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add, Remove and Reset refresh the flags; Replace and Move raise nothing here.
            if (e.Action == NotifyCollectionChangedAction.Add ||
                e.Action == NotifyCollectionChangedAction.Remove ||
                e.Action == NotifyCollectionChangedAction.Reset)
            {
                NotifyPropertyChanged(nameof(AnyWellsEmpty));
                NotifyPropertyChanged(nameof(CanCreateCondition));
                NotifyPropertyChanged(nameof(ShowConditionCreationInfo));
                NotifyPropertyChanged(nameof(ControlConditionCollection));
                NotifyPropertyChanged(nameof(ControlConditionsListHasItems));
            }
        }

        #endregion

        #region Commands

        private async Task NewControlAsync()
        {
            // A veto from ConfirmModifyingSetup ends the command before any page is opened.
            if(ConfirmModifyingSetup != null)
            {
                if(!ConfirmModifyingSetup.Invoke())
                {
                    return;
                }
            }

            // Name and hue are chosen only among existing controls; conditions are ignored here.
            string controlName = FindAvailableControlName(ControlConditionCollection.Where(cc => cc.IsControl).Select(cc => cc.Control));

            // The value named index is a hue, set on the new VMControl before the page opens.
            double index = FindAvailableControlHue(ControlConditionCollection.Where(cc => cc.IsControl).Select(cc => cc.Control));

            // The page gets only wells that no control or condition holds yet, and it is disposed
            // when this block ends whether or not the user confirms.
            using (var page = new VMManageControlPage(ConditionsAndDoses, Vessel, mUIServices, GetUnusedWells(), new VMControl() { WellHue = index }))
            {
                page.NameString = controlName;
                page.ExperimentFramePositions = ExperimentFramePositions;
                await mUIServices.Windows.Show(page, this);
                // Only a ready page changes anything; otherwise the new VMControl is dropped. A
                // new control is appended at the end of the list, after every existing group.
                if (page.ControlReady)
                {
                    ConditionsAndDoses.Controls.Add(page.Control);
                    ControlConditionCollection.Add(new VMControlConditionListItem(page.Control));
                }
            }
        }

        private async Task NewConditionAsync()
        {
            // Returns when a condition or nothing is selected; SelectedControlCondition.Control
            // below relies on this check.
            if (!CanCreateCondition)
            {
                return;
            }

            if (ConfirmModifyingSetup != null)
            {
                if (!ConfirmModifyingSetup.Invoke())
                {
                    return;
                }
            }

            // The hue is picked among existing conditions only, independent of control hues.
            var index = FindAvailableConditionHue(ControlConditionCollection.Where(cc => !cc.IsControl).Select(cc => cc.Condition));

            // The new condition is tied to the selected control's VMControl from the start.
            using (var page = new VMManageConditionPage(ConditionsAndDoses, Vessel, mUIServices, mLastUsedUnit, GetUnusedWells(),
                                                        SelectedControlCondition.Control, new VMCondition(index)))
            {
                page.ExperimentFramePositions = ExperimentFramePositions;
                await mUIServices.Windows.Show(page, this);
                if (page.ConditionReady)
                {
                    ConditionsAndDoses.Conditions.Add(page.Condition);

                    // Same placement rule as in the constructor: insert before the control item
                    // that follows the selected one, or at the end when the selected one is the
                    // last control.
                    Boolean foundMatch = false;
                    int indexAfterMatch = 0;
                    for (int i = 0; i < ControlConditionCollection.Count; i++)
                    {
                        if (ControlConditionCollection.ElementAt(i).IsControl)
                        {
                            if (foundMatch)
                            {
                                indexAfterMatch = i;
                                break;
                            }
                            else if (ControlConditionCollection.ElementAt(i).Control.Equals(SelectedControlCondition.Control))
                            {
                                foundMatch = true;
                            }
                        }
                    }
                    if (indexAfterMatch == 0)
                    {
                        indexAfterMatch = ControlConditionCollection.Count;
                    }
                    ControlConditionCollection.Insert(indexAfterMatch, new VMControlConditionListItem(page.Condition));

                    // Remembered for the next condition page, even when the new unit is null.
                    mLastUsedUnit = page.Condition.Unit;
                }
            }
        }

        private void DeleteSelectedControlCondition()
        {
            if (SelectedControlCondition != null)
            {
                if (ConfirmModifyingSetup != null)
                {
                    if (!ConfirmModifyingSetup.Invoke())
                    {
                        return;
                    }
                }

                // A selected control takes its dependent conditions with it after a Yes/No prompt;
                // a selected condition is removed alone.
                if (SelectedControlCondition.IsControl)
                {
                    // Dependents are collected first, because removing items from an
                    // ObservableCollection while a foreach iterates over it throws
                    // InvalidOperationException.
                    var conditions = new List<VMControlConditionListItem>();

                    foreach (VMControlConditionListItem condition in ControlConditionCollection)
                    {
                        if (condition.IsControl == false)
                        {
                            if (condition.Condition.Control == SelectedControlCondition.Control)
                            {
                                conditions.Add(condition);
                            }
                        }
                    }

                    if (conditions.Any())
                    {
                        // The prompt defaults to No, and the count in the message is the number of
                        // dependent condition items found.
                        var answer = mUIServices.MessageBoxes.Show("Deleting Control",
                                                                    $"Removing this control will also remove {conditions.Count} dependent condition(s). Are you sure you want to continue?",
                                                                    null,
                                                                    MessageIcon.Warning,
                                                                    MessageOptions.YesNo,
                                                                    MessageResult.No);

                        // No ends the command with nothing removed; any other answer removes the
                        // control and each dependent from both the model and the list.
                        if (answer == MessageResult.No)
                        {
                            return;
                        }
                        else
                        {
                            ConditionsAndDoses.Controls.Remove(SelectedControlCondition.Control);
                            foreach (var condition in conditions)
                            {
                                ConditionsAndDoses.Conditions.Remove(condition.Condition);
                                ControlConditionCollection.Remove(condition);
                            }
                        }
                    }
                    else
                    {
                        ConditionsAndDoses.Controls.Remove(SelectedControlCondition.Control);
                    }
                }
                else
                {
                    ConditionsAndDoses.Conditions.Remove(SelectedControlCondition.Condition);
                }

                // The selected item itself is removed from the list last, in every branch that
                // reaches here.
                ControlConditionCollection.Remove(SelectedControlCondition);
            }
        }

        private void DeleteAllControlConditions()
        {
            // An empty list returns at once, without raising ConfirmModifyingSetup.
            if (ControlConditionCollection.Any())
            {
                if (ConfirmModifyingSetup != null)
                {
                    if (!ConfirmModifyingSetup.Invoke())
                    {
                        return;
                    }
                }

                // The model is cleared first, then the list; the list's Clear raises Reset, which
                // re-announces the dependent flags.
                ConditionsAndDoses.Clear();
                ControlConditionCollection.Clear();
            }
        }

        private async Task EditSelectedControlAsync()
        {
            if (ConfirmModifyingSetup != null)
            {
                if (!ConfirmModifyingSetup.Invoke())
                {
                    return;
                }
            }

            // The page edits a new VMControl built from the selected one; its list of unused wells
            // leaves out the selected control's own wells, because those count as used.
            using (var page = new VMManageControlPage(ConditionsAndDoses, Vessel, mUIServices, GetUnusedWells(), new VMControl(SelectedControlCondition.Control)))
            {
                page.ExperimentFramePositions = ExperimentFramePositions;
                await mUIServices.Windows.Show(page, this);
                if (page.ControlReady)
                {
                    // The selected control is changed only here, through CopyTo, and only when
                    // ControlReady is true.
                    page.Control.CopyTo(SelectedControlCondition.Control);
                }
            }
        }

        private async Task EditSelectedConditionAsync()
        {
            if (ConfirmModifyingSetup != null)
            {
                if (!ConfirmModifyingSetup.Invoke())
                {
                    return;
                }
            }

            // Takes the condition's own Control, because a condition item's Control property is
            // null.
            using (var page = new VMManageConditionPage(ConditionsAndDoses, Vessel, mUIServices, mLastUsedUnit, GetUnusedWells(),
                                                        SelectedControlCondition.Condition.Control, new VMCondition(SelectedControlCondition.Condition)))
            {
                page.ExperimentFramePositions = ExperimentFramePositions;
                await mUIServices.Windows.Show(page, this);
                if (page.ConditionReady)
                {
                    // Written back through CopyTo only on ConditionReady; the list item keeps its
                    // position even if the condition's control changed.
                    page.Condition.CopyTo(SelectedControlCondition.Condition);
                }
            }
        }

        #endregion

        #region Helpers

        private IEnumerable<VMWell> GetUnusedWells()
        {
            // Set difference, by VMWellIDComparer, between the vessel's wells and all wells held
            // by conditions and controls. Except is deferred, so the result reflects the model at
            // the moment the page enumerates it, and it yields each well once.
            return Vessel.Wells.Except(ConditionsAndDoses.Conditions.SelectMany(c => c.Wells).Concat(ConditionsAndDoses.Controls.SelectMany(c => c.Wells)), new VMWellIDComparer());
        }

        private string FindAvailableControlName(IEnumerable<VMControl> existingControls)
        {
            bool controlDoesExist = false;
            // Returns "Control" if it is free, otherwise the first free "Control (n)" with n
            // counting up from 2; names are compared by exact, case-sensitive equality. Example:
            // with "Control" and "Control (2)" taken, the result is "Control (3)".
            var controlName = "Control";

            foreach (var control in existingControls)
            {
                if (controlName.Equals(control.Name))
                {
                    controlDoesExist = true;
                    break;
                }
            }

            if (!controlDoesExist)
            {
                return controlName;
            }

            int idx = 1;
            while (controlDoesExist)
            {
                // ++idx runs before formatting, so the first numbered try is 2, not 1.
                controlName = $"Control ({++idx})";
                controlDoesExist = false;
                foreach (var control in existingControls)
                {
                    if (controlName.Equals(control.Name))
                    {
                        controlDoesExist = true;
                        break;
                    }
                }
            }
            return controlName;
        }

        private double FindAvailableControlHue(IEnumerable<VMControl> existingControls)
        {
            bool colorDuplicate = false;
            int colorIndex = 0;
            // A null sequence skips the search and yields the hue for index 0.
            if (existingControls != null)
            {
                do
                {
                    // Tries colorIndex 0, 1, 2, ... and stops at the first hue that no existing
                    // control matches to four decimals. Example: index 0 gives (0 + 202.5) % 360 *
                    // 2/3 = 135; index 1 gives 340.0077 * 2/3 = 226.6718.
                    double possibleColor = ((colorIndex * mControlHueRotation) + mControlStartHue) % 360 * 0.6666666666666666;
                    colorDuplicate = false;
                    foreach (var control in existingControls)
                    {
                        // Rounding both sides to four places keeps tiny floating-point differences
                        // from hiding a match.
                        if (Math.Round(possibleColor, 4) == Math.Round(control.WellHue, 4))
                        {
                            colorDuplicate = true;
                            colorIndex++;
                            break;
                        }
                    }
                } while (colorDuplicate == true);
            }
            // Recomputes the hue for the final colorIndex, the same value as the last
            // possibleColor checked.
            return ((colorIndex * mControlHueRotation) + mControlStartHue) % 360 * 0.6666666666666666;
        }

        private double FindAvailableConditionHue(IEnumerable<VMCondition> existingConditions)
        {
            bool colorDuplicate = false;
            int colorIndex = 0;
            if (existingConditions != null)
            {
                do
                {
                    // Same search as FindAvailableControlHue but without a start offset: index 0
                    // gives 0, index 1 gives 222.4923 * 2/3 = 148.3282, and index 2 gives
                    // (444.9846 % 360) * 2/3 = 56.6564.
                    double possibleColor = (colorIndex * mConditionHueRotation) % 360 * 0.6666666666666666;
                    colorDuplicate = false;
                    foreach (var condition in existingConditions)
                    {
                        if (Math.Round(possibleColor, 4) == Math.Round(condition.WellHue, 4))
                        {
                            colorDuplicate = true;
                            colorIndex++;
                            break;
                        }
                    }
                } while (colorDuplicate == true);
            }
            // Recomputes the hue for the colorIndex at which the search stopped.
            return (colorIndex * mConditionHueRotation) % 360 * 0.6666666666666666;
        }

        #endregion
    }
}
