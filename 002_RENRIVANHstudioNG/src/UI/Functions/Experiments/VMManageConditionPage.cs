/*
 * Backs a page for editing one experiment condition: its title, unit and a list of doses, each
 * dose with a value and a set of wells. The constructor copies the condition's title, unit and
 * doses into page properties, and edits apply to these copies. The condition is changed only when
 * the save command runs. Wells offered for selection are recomputed on every read of
 * AvailableWells from the wells passed in plus the condition's own, minus any well held by a dose
 * in DoseList. CanAddDose parses the typed dose value into mNewDoseValue, and MarkNewDose uses
 * that field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Note that this view model does not produce a cached Observable collection of wells.
    /// Instead the view model requests an updated list when the viewmodel is shown.
    /// This is done to ensure that changes to the wells being shown are reflected when
    /// the viewmodel is reshown from a cast of blocking dialog boxes.
    /// </summary>
    public class VMManageConditionPage : VMView, IDisposable
    {
        /// <summary>
        /// Builds the editable copies. A null unit on the condition is replaced by lastUsedUnit
        /// when one is given.
        /// </summary>
        public VMManageConditionPage(VMConditionsAndDoses conditionsAndDoses, VMVesselConfiguration vessel,
                                     IUIServices uiServices, String lastUsedUnit,
                                     IEnumerable<VMWell> availableWells, VMControl control, VMCondition condition)
        {
            mConditionsAndDoses = conditionsAndDoses;
            mUIServices = uiServices;

            mCondition = condition;
            // The condition's current wells are added to the free wells so that they stay
            // selectable while it is edited.
            mUnusedWells = new List<VMWell>(availableWells);
            mUnusedWells.AddRange(Condition.Wells);

            mOriginalTitle = mCondition.Title;

            TitleString = mCondition.Title;
            UnitString = mCondition.Unit;

            // If we have a last unit, and this condition does not specify one, use.
            if (lastUsedUnit != null && UnitString == null)
            {
                UnitString = lastUsedUnit;
            }

            // DoseList is a separate collection seeded from the condition's doses, so removing or
            // adding here leaves mCondition.Doses untouched until save.
            DoseList = new ObservableCollection<VMDose>(mCondition.Doses);

            Control = control;
            Vessel = vessel;
            // Starts at zero formatted with two decimals in the current culture, so CanAddDose is
            // false until a positive value is typed.
            NewDoseValueString = 0.ToString("N2");

            // AvailableWells and HasTitleAndDoses both depend on DoseList, so any add, remove or
            // clear must raise both to refresh the bindings.
            DoseList.CollectionChanged += (s, e) => { NotifyPropertyChanged("AvailableWells"); NotifyPropertyChanged("HasTitleAndDoses"); };

        }

        public VMCondition Condition
        {
            get => mCondition;
            set => SetProperty(ref mCondition, value);
        }
        public bool ConditionReady { get; private set; }
        public string TitleString
        {
            get => mTitleString;
            set { if (SetProperty(ref mTitleString, value)) { NotifyPropertyChanged("HasTitleAndDoses"); NotifyPropertyChanged("TitleUnique"); }; }
        }
        /// <summary>
        /// True when the trimmed title matches no other condition title and no control name,
        /// ignoring case in the current culture. Condition titles are passed through Except with
        /// the title held when the page opened before the comparison.
        /// </summary>
        public bool TitleUnique
        {
            get
            {
                string name = mTitleString.Trim();
                return !mConditionsAndDoses.Conditions.Select(c => c.Title).Except(mOriginalTitle).Any(n => string.Equals(name, n, StringComparison.CurrentCultureIgnoreCase))
                    && (!mConditionsAndDoses.Controls.Any(c => string.Equals(name, c.Name, StringComparison.CurrentCultureIgnoreCase)));
            }
        }
        public bool HasTitleAndDoses { get => !String.IsNullOrWhiteSpace(TitleString) && DoseList.Any(); }
        public double NewConditionHue { get => Condition.WellHue; }

        public String UnitString { get => mUnitString; set => SetProperty(ref mUnitString, value); }
        public ObservableCollection<VMDose> DoseList { get; }
        /// <summary>
        /// Not cached: each read builds a new list through GetAvailableWells.
        /// </summary>
        public List<VMWell> AvailableWells { get => GetAvailableWells(); }
        public String NewDoseValueString { get => mNewDoseValueString; set { mNewDoseValueString = value; NotifyPropertyChanged("CanAddDose"); } }
        public VMControl Control { get; set; }

        /// <summary>
        /// Needs at least one selected well that is still free and a value that parses, is above
        /// zero and equals no existing dose value. For example, with doses 1.00 and 2.50, typing
        /// "2.5" parses to 2.5, passes the &gt; 0 check, then matches 2.50 and gives false.
        /// </summary>
        public bool CanAddDose
        {
            get
            {
                bool wellsSelected = SelectedWells.Intersect(AvailableWells, new VMWellIDComparer()).Count() > 0;
                // This getter has a side effect: it stores the parsed value in mNewDoseValue,
                // which MarkNewDose then uses. A failed parse stores 0.
                bool checkValidity = Double.TryParse(NewDoseValueString, out mNewDoseValue);
                if (checkValidity)
                {
                    checkValidity = mNewDoseValue > 0;
                }

                foreach (VMDose loopDose in DoseList)
                {
                    if (mNewDoseValue == loopDose.Value)
                    {
                        checkValidity = false;
                    }
                }

                return wellsSelected && checkValidity;
            }
        }
        /// <summary>
        /// Any wells assigned here are cut down to those still free, compared by well ID, so wells
        /// already held by a dose drop out.
        /// </summary>
        public List<VMWell> SelectedWells { get => mSelectedWells; set { mSelectedWells = value.Intersect(AvailableWells, new VMWellIDComparer()).ToList(); NotifyPropertyChanged("SelectedWells"); NotifyPropertyChanged("CanAddDose"); } }
        public VMVesselConfiguration Vessel { get; }
        public VMDose SelectedDose
        {
            get => mSelectedDose;
            set
            {
                if (SetProperty(ref mSelectedDose, value))
                {
                    // Sets the backing field directly and skips the free-well filter, so the
                    // chosen dose's wells show as selected. These wells belong to a dose and so
                    // are not in AvailableWells, which makes CanAddDose false while a dose is
                    // selected.
                    mSelectedWells = mSelectedDose != null ? new List<VMWell>(mSelectedDose.Wells) : new List<VMWell>();
                    NotifyPropertyChanged("SelectedWells");
                    NotifyPropertyChanged("CanAddDose");
                    NotifyPropertyChanged("IsDoseSelected");
                }
            }
        }
        public bool IsDoseSelected { get => SelectedDose != null; }
        public List<string> UnitList { get => mConditionsAndDoses.UnitList; }

        public List<VMFramePosition> ExperimentFramePositions
        {
            get { return mExperimentFramePositions; }
            set { SetProperty(ref mExperimentFramePositions, value); }
        }

        #region ICommands

        public ICommand MarkNewDoseCommand { get => new RelayCommand(p => MarkNewDose()); }
        public ICommand RemoveAllDosesCommand{ get => new RelayCommand(p => RemoveAllDoses()); }
        public ICommand DeleteSelectedDoseCommand { get => new RelayCommand(p => RemoveSelectedDose()); }

        public ICommand SaveAndCloseCommand
        {
            // The can-execute part requires a non-blank title, at least one dose and a unique
            // title. The execute part writes back only when the title is non-null and doses exist,
            // and it closes the view in both cases.
            get => new RelayCommand(p =>
            {
                if (TitleString != null && DoseList.Count > 0)
                {
                    // A new unit is added to the shared UnitList owned by the conditions-and-doses
                    // model, so other pages can offer it as well.
                    if (!UnitList.Contains(UnitString))
                    {
                        UnitList.Add(UnitString);
                    }

                    mCondition.Title = TitleString.Trim();
                    mCondition.Unit = UnitString;

                    mCondition.Control = Control;
                    // Replaces the condition's doses with the edited list in DoseList order.
                    mCondition.Doses.Clear();
                    foreach (VMDose d in DoseList)
                    {
                        mCondition.Doses.Add(d);
                    }

                    // Tells the caller that the condition now holds the edited values.
                    ConditionReady = true;
                }
                CloseView(true);
            },
            p => HasTitleAndDoses && TitleUnique);
        }
        #endregion //ICommands

        #region View Management

        protected override bool OnViewClosingInternal()
        {
            // Asks before discarding edits. Returns true when the answer is Cancel, which is also
            // the box's default result, and false on OK.
            if (mUIServices.MessageBoxes.Show("Close without saving", "OK to discard changes?", null, MessageOptions.OKCancel, MessageResult.Cancel, this) == MessageResult.Cancel)
            {
                return true;
            };
            return false;
        }

        #endregion //View Management

        #region IDisposable

        public void Dispose()
        {

        }

        #endregion //IDisposable

        #region private

        private void MarkNewDose()
        {
            // The first check uses the value from the last CanAddDose read. CanAddDose then parses
            // the current text again and refreshes it.
            if (mNewDoseValue <= 0 || !CanAddDose)
            {
                return;
            }

            // CanAddDose already rejects duplicate values, so a new dose is normally created. The
            // lookup only keeps an existing dose from being added twice.
            VMDose dose = DoseList.FirstOrDefault(d => d.Value == mNewDoseValue);
            if (dose == null)
            {
                dose = new VMDose(new Dose(), mCondition);
                dose.Value = mNewDoseValue;
                SelectedWells.ForEach(w => dose.Wells.Add(w));
                DoseList.Add(dose);
            }

            // Deselect the wells so a new well can be easily added
            SelectedWells = new List<VMWell>();
        }

        private void RemoveSelectedDose()
        {
            DoseList.Remove(SelectedDose);
        }

        private void RemoveAllDoses()
        {
            DoseList.Clear();
        }

        /// <summary>
        /// Copies the free wells and removes, from the end backwards so the indexes stay valid,
        /// each one whose ID appears in any dose's wells.
        /// </summary>
        private List<VMWell> GetAvailableWells()
        {
            var avail = new List<VMWell>(mUnusedWells);
            var doseWells = DoseList.SelectMany(d => d.Wells);
            var c = new VMWellIDComparer();
            for (int i = avail.Count - 1; i >= 0; i--)
            {
                if (doseWells.Contains<VMWell>(avail[i], c))
                {
                    avail.RemoveAt(i);
                }
            }
            return avail;
        }

        private List<VMWell> mSelectedWells = new List<VMWell>();
        List<VMFramePosition> mExperimentFramePositions = new List<VMFramePosition>();
        private IUIServices mUIServices;
        private VMConditionsAndDoses mConditionsAndDoses;
        private List<VMWell> mUnusedWells;
        private double mNewDoseValue;
        private String mOriginalTitle;

        private VMCondition mCondition;

        private String mTitleString;
        private String mUnitString;
        private String mNewDoseValueString;
        private VMDose mSelectedDose;
        #endregion //private
    }
}
