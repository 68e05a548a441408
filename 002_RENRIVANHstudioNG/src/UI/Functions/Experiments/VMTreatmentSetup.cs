using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Edits the treatments of an experiment on its vessel: the wells selected on the vessel
    /// become a new treatment, or are added to the selected one. A well belongs to one treatment
    /// at most. Changes go to the treatment list at once.
    /// </summary>
    public class VMTreatmentSetup : VMBase
    {
        private static double mHueRotation = 137.5077;

        private readonly TreatmentList mTreatmentList;
        private readonly IUIServices mUIServices;
        private readonly bool mAutoName;
        private readonly bool mOnlyCapturedWells;
        private VMTreatment mSelectedTreatment;
        private List<VMWell> mSelectedWells = new List<VMWell>();
        private List<VMFramePosition> mExperimentFramePositions = new List<VMFramePosition>();

        /// <summary>
        /// Asked before each change; false abandons it. Without subscribers changes go ahead.
        /// </summary>
        public event Func<bool> ConfirmModifyingSetup;

        /// <summary>
        /// Raised after each change of the treatments.
        /// </summary>
        public event Action SetupChanged;

        public VMVesselConfiguration Vessel { get; }
        public ObservableCollection<VMTreatment> Treatments { get; }

        public VMTreatment SelectedTreatment
        {
            get { return mSelectedTreatment; }
            set { SetProperty(ref mSelectedTreatment, value); }
        }

        /// <summary>
        /// Wells selected on the vessel; only free wells are kept.
        /// </summary>
        public List<VMWell> SelectedWells
        {
            get { return mSelectedWells; }
            set { mSelectedWells = value.Intersect(AvailableWells, new VMWellIDComparer()).ToList(); NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Wells in no treatment; with onlyCapturedWells only wells that have capture positions.
        /// </summary>
        public List<VMWell> AvailableWells
        {
            get
            {
                var used = Treatments.SelectMany(t => t.Wells).Select(w => w.ID).ToList();
                var captured = ExperimentFramePositions.Select(p => p.WellID).ToList();
                return Vessel.Wells.Where(w => !used.Contains(w.ID) && (!mOnlyCapturedWells || captured.Contains(w.ID))).ToList();
            }
        }

        public List<VMFramePosition> ExperimentFramePositions
        {
            get { return mExperimentFramePositions; }
            set { if (SetProperty(ref mExperimentFramePositions, value ?? new List<VMFramePosition>())) NotifyPropertyChanged(nameof(AvailableWells)); }
        }

        public ICommand NewTreatmentCommand => new RelayCommand(p => NewTreatment(), p => SelectedWells.Any());
        public ICommand AddWellsToTreatmentCommand => new RelayCommand(p => AddWellsToSelected(), p => SelectedTreatment != null && SelectedWells.Any());
        public ICommand RenameSelectedTreatmentCommand => new RelayCommand(p => RenameSelected(), p => SelectedTreatment != null);
        public ICommand DeleteSelectedTreatmentCommand => new RelayCommand(p => DeleteSelected(), p => SelectedTreatment != null);
        public ICommand DeleteAllTreatmentsCommand => new RelayCommand(p => DeleteAll(), p => Treatments.Any());

        /// <param name="autoName">New treatments are named "Treatment n" instead of asking for a name.</param>
        /// <param name="onlyCapturedWells">Only wells with capture positions can be assigned.</param>
        public VMTreatmentSetup(TreatmentList treatmentList, VMVesselConfiguration vessel, IUIServices uiServices, bool autoName, bool onlyCapturedWells)
        {
            mTreatmentList = treatmentList;
            Vessel = vessel;
            mUIServices = uiServices;
            mAutoName = autoName;
            mOnlyCapturedWells = onlyCapturedWells;
            Treatments = new ObservableCollection<VMTreatment>(treatmentList.Treatments.Select(t => new VMTreatment(t, vessel)));
        }

        private bool Confirm()
        {
            return ConfirmModifyingSetup?.Invoke() ?? true;
        }

        private void NewTreatment()
        {
            if (!Confirm())
            {
                return;
            }
            string title = FindAvailableName();
            if (!mAutoName)
            {
                title = mUIServices.InputDialogs.Show("New treatment", "Enter the name of the treatment", title, ValidateName, this);
                if (title == null)
                {
                    return;
                }
            }
            var treatment = new Treatment { Title = title.Trim(), Hue = FindAvailableHue() };
            mTreatmentList.AddTreatment(treatment);
            var vmTreatment = new VMTreatment(treatment, Vessel);
            SelectedWells.ForEach(w => vmTreatment.Wells.Add(w));
            Treatments.Add(vmTreatment);
            SelectedTreatment = vmTreatment;
            Changed();
        }

        private void AddWellsToSelected()
        {
            if (!Confirm())
            {
                return;
            }
            SelectedWells.ForEach(w => SelectedTreatment.Wells.Add(w));
            Changed();
        }

        private void RenameSelected()
        {
            string title = mUIServices.InputDialogs.Show("Rename treatment", "Enter the name of the treatment", SelectedTreatment.Title,
                n => n.Trim() == SelectedTreatment.Title ? null : ValidateName(n), this);
            if (title != null && Confirm())
            {
                SelectedTreatment.Title = title.Trim();
                Changed();
            }
        }

        private void DeleteSelected()
        {
            if (!Confirm())
            {
                return;
            }
            mTreatmentList.Treatments.Remove(SelectedTreatment.Model);
            Treatments.Remove(SelectedTreatment);
            SelectedTreatment = null;
            Changed();
        }

        private void DeleteAll()
        {
            if (!Confirm())
            {
                return;
            }
            mTreatmentList.Clear();
            Treatments.Clear();
            Changed();
        }

        private void Changed()
        {
            mSelectedWells = new List<VMWell>();
            NotifyPropertyChanged(nameof(SelectedWells));
            NotifyPropertyChanged(nameof(AvailableWells));
            SetupChanged?.Invoke();
        }

        /// <summary>
        /// Null when the name is fine, else why not: names are needed and unique, in any case.
        /// </summary>
        private string ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Enter a name";
            }
            if (Treatments.Any(t => string.Equals(t.Title, name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            {
                return "A treatment of that name exists";
            }
            return null;
        }

        private string FindAvailableName()
        {
            int n = Treatments.Count + 1;
            while (Treatments.Any(t => t.Title == "Treatment " + n))
            {
                n++;
            }
            return "Treatment " + n;
        }

        /// <summary>
        /// The first hue of the sequence (n × 137.5077) % 360 × 2/3 that no treatment has.
        /// </summary>
        private double FindAvailableHue()
        {
            for (int i = 0; ; i++)
            {
                double hue = (i * mHueRotation) % 360 * 0.6666666666666666;
                if (!Treatments.Any(t => Math.Round(t.WellHue, 4) == Math.Round(hue, 4)))
                {
                    return hue;
                }
            }
        }
    }
}
