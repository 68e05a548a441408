/*
 * Backs a page for editing one experiment control: its name and the set of wells it occupies. The
 * wells offered are fixed when the page is built, from the wells passed in plus the control's own.
 * The control's current wells start out selected. Edits stay in NameString and SelectedWells until
 * the save command trims the name into the control and replaces its wells with the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Note that this view model does not produce a cached Observable collection of wells.
    /// Instead the view model requests an updated list when the viewmodel is shown.
    /// This is done to ensure that changes to the wells being shown are reflected when
    /// the viewmodel is reshown from a cast of blocking dialog boxes.
    /// </summary>
    public class VMManageControlPage : VMView, IDisposable
    {
        #region Lifetime

        /// <summary>
        /// Wells are passed in as a list of free wells. The control's own wells are added so they
        /// can stay or be deselected.
        /// </summary>
        public VMManageControlPage(VMConditionsAndDoses conditionsAndDoses, VMVesselConfiguration vessel,
                                    IUIServices uiServices, IEnumerable<VMWell> availableWells, VMControl control)
        {
            mConditionsAndDoses = conditionsAndDoses;
            mUIServices = uiServices;
            Control = control;
            mOriginalName = control.Name;

            Vessel = vessel;
            mAvailableWells = new List<VMWell>(availableWells);
            mAvailableWells.AddRange(Control.Wells);
            NameString = control.Name;
            // Appends straight to the backing list and raises no change notifications. The initial
            // selection is the control's current wells.
            SelectedWells.AddRange(Control.Wells);
        }
        #endregion //Lifetime

        #region VMManageControlPage Members
        public VMControl Control { get; }
        public bool ControlReady { get; private set; } = false;
        public String NameString
        {
            get => mNameString;
            set { if (SetProperty(ref mNameString, value)) { NotifyPropertyChanged("HasNameAndSelectedWells"); NotifyPropertyChanged("NameUnique"); }; }
        }
        /// <summary>
        /// Mirrors the condition page's rule: the trimmed name must match no condition title and no
        /// other control name, ignoring case. Control names are passed through Except with the name
        /// held at construction.
        /// </summary>
        public bool NameUnique
        {
            get
            {
                string name = mNameString.Trim();
                return (!mConditionsAndDoses.Conditions.Any(c => string.Equals(name, c.Title, StringComparison.CurrentCultureIgnoreCase)))
                       && (!mConditionsAndDoses.Controls.Select(c => c.Name).Except(mOriginalName).Any(n => string.Equals(name, n, StringComparison.CurrentCultureIgnoreCase)));
            }
        }
        private List<VMWell> mSelectedWells = new List<VMWell>();

        List<VMFramePosition> mExperimentFramePositions = new List<VMFramePosition>();
        public List<VMFramePosition> ExperimentFramePositions
        {
            get { return mExperimentFramePositions; }
            set { SetProperty(ref mExperimentFramePositions, value); }
        }
        public bool HasNameAndSelectedWells { get => !String.IsNullOrWhiteSpace(NameString) && HasSelectedWells; }
        public double NewControlHue { get => Control.WellHue; }
        public List<VMWell> AvailableWells
        {
            get => mAvailableWells;
        }
        public List<VMWell> SelectedWells
        {
            get => mSelectedWells;
            // Filters the assigned wells by ID down to the offered set, then refreshes the
            // selection-dependent flags.
            set { mSelectedWells = value.Intersect(mAvailableWells, new VMWellIDComparer()).ToList(); NotifyPropertyChanged("SelectedWells"); NotifyPropertyChanged("HasSelectedWells"); NotifyPropertyChanged("HasNameAndSelectedWells");  }
        }
        /// <summary>
        /// Counts only selected wells that are also offered, matched by well ID.
        /// </summary>
        public bool HasSelectedWells { get => SelectedWells.Intersect(mAvailableWells, new VMWellIDComparer()).Any(); }
        public VMVesselConfiguration Vessel { get; }
        /// <summary>
        /// Returns a new empty control on each read.
        /// </summary>
        public VMControl DummyControl { get => new VMControl(); }
        #endregion //VMManageControlPage Members

        #region ICommands

        public ICommand SaveAndCloseCommand
        {
            get => new RelayCommand(
                _ =>
                {
                    // The command can run only with a non-blank, unique name and at least one
                    // offered well selected. The execute part checks again, writes back, and
                    // closes the view in both cases.
                    if (!string.IsNullOrWhiteSpace(NameString) && HasSelectedWells)
                    {
                        Control.Name = NameString.Trim();
                        AddWells();
                        ControlReady = true;
                    }

                    CloseView(true);
                },
                p => HasNameAndSelectedWells && NameUnique);
        }

        #endregion //ICommands

        #region IDisposable

        public void Dispose()
        {
        }
        #endregion //IDisposable

        #region Private
        /// <summary>
        /// Confirms before discarding edits. Returns true on Cancel, which is the box's default
        /// result, and false on OK.
        /// </summary>
        protected override bool OnViewClosingInternal()
        {
            if (mUIServices.MessageBoxes.Show("Close without saving", "OK to discard changes?", null, MessageOptions.OKCancel, MessageResult.Cancel, this) == MessageResult.Cancel)
            {
                return true;
            };
            return false;
        }

        /// <summary>
        /// Clears the control's wells first, so the saved set equals SelectedWells and is not a
        /// merge with the old wells.
        /// </summary>
        private void AddWells()
        {
            Control.Wells.Clear();
            foreach(VMWell w in SelectedWells)
            {
                Control.Wells.Add(w);
            }
        }

        private IUIServices mUIServices;
        private VMConditionsAndDoses mConditionsAndDoses;
        private String mOriginalName;
        private List<VMWell> mAvailableWells;

        private String mNameString;
        #endregion //Private
    }
}
