/*
 * Presents an experiment's capture positions, their frames and an enlarged view of one selected
 * frame. InitializeAsync wraps every position and its frames on a worker thread, labelling each
 * frame with the time elapsed since the first timepoint. Back on the calling thread, it attaches
 * treatment, dose and control owners and subscribes to each position's PropertyChanged. Selecting
 * positions rebuilds Frames and selects its first frame. Every change to SelectedFrames pushes the
 * first selected frame into FrameView and raises the selection notifications. Dispose detaches the
 * position handlers, and the export command opens a movie export window over this view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    /// <summary>
    /// Browses the images of an experiment: a tree of capture positions, the frames of the
    /// selected positions as thumbnails, and the selected frame enlarged. The selected frames can
    /// be exported as a movie.
    /// </summary>
    public class VMImageView : VMViewPage, IDisposable
    {
        /// <summary>
        /// Source of the model data, vessel, treatment list, conditions and title used below.
        /// </summary>
        private readonly VMExperiment mExperiment;
        private readonly IStoredColorsets mColorsets;
        private readonly IUIServices mUIServices;

        /// <summary>
        /// Filled once by InitializeAsync; each entry keeps HandlePositionPropertyChanged attached
        /// until Dispose.
        /// </summary>
        public ObservableCollection<VMImageViewPosition> Positions { get; } = new ObservableCollection<VMImageViewPosition>();

        /// <summary>
        /// Frames of all selected positions in Positions order, rebuilt whenever a position's
        /// IsSelected changes.
        /// </summary>
        public ObservableCollection<VMImageViewFrame> Frames { get; } = new ObservableCollection<VMImageViewFrame>();

        /// <summary>
        /// Only the first entry is shown in FrameView and reported as SelectedFrame; the export
        /// command is enabled only while this is non-empty.
        /// </summary>
        public ObservableCollection<VMImageViewFrame> SelectedFrames { get; } = new ObservableCollection<VMImageViewFrame>();

        /// <summary>
        /// Its Frame is reassigned on every change of SelectedFrames.
        /// </summary>
        public VMImageViewFrameView FrameView { get; } = new VMImageViewFrameView();

        /// <summary>
        /// The vessel the positions are drawn on.
        /// </summary>
        public VMVesselConfiguration Vessel => mExperiment.Vessel;

        /// <summary>
        /// Null while nothing is selected.
        /// </summary>
        public VMImageViewFrame SelectedFrame => SelectedFrames.FirstOrDefault();

        /// <summary>
        /// Index of the selected frame in Frames; setting it selects that frame alone.
        /// </summary>
        public int SelectedFrameIndex
        {
            // Also -1 when the selected frame is not in Frames, because IndexOf returns -1.
            get => SelectedFrame == null ? -1 : Frames.IndexOf(SelectedFrame);
            set
            {
                // Clearing first means an out-of-range value such as -1 leaves nothing selected.
                // Clear and Add each raise CollectionChanged, so FrameView is set to null before
                // it gets the new frame.
                SelectedFrames.Clear();
                if (value >= 0 && value < Frames.Count)
                {
                    SelectedFrames.Add(Frames[value]);
                }
            }
        }

        /// <summary>
        /// A new RelayCommand is made on each read; CanExecute checks the current selection each
        /// time.
        /// </summary>
        public ICommand ExportMovieCommand => new RelayCommand(async p => await ExportMovieAsync(), p => SelectedFrames.Any(),
            "Export movie", Icons.Icon(PackIconMaterialKind.Export), "Export the selected frames as a movie");

        public VMImageView(VMExperiment experiment, IStoredColorsets colorsets, IUIServices uiServices)
        {
            mExperiment = experiment;
            mColorsets = colorsets;
            mUIServices = uiServices;
            ViewTitle = experiment.Title;
            // Runs after every Clear or Add, keeping FrameView and the bound selection properties
            // in step.
            SelectedFrames.CollectionChanged += (s, e) =>
            {
                FrameView.Frame = SelectedFrame;
                NotifyPropertyChanged(nameof(SelectedFrame));
                NotifyPropertyChanged(nameof(SelectedFrameIndex));
            };
        }

        public void Dispose()
        {
            // Detaches the handlers attached in InitializeAsync, so positions no longer rebuild
            // Frames.
            Positions.ForEach(p => p.PropertyChanged -= HandlePositionPropertyChanged);
        }

        /// <summary>
        /// Builds the position tree from the loaded experiment; the first position is selected.
        /// </summary>
        public async Task InitializeAsync()
        {
            var experiment = mExperiment.Model;
            // Timeline building, sorting and frame wrapping run off the calling thread; the bound
            // collections are only touched after the await.
            var positions = await Task.Run(() =>
            {
                // The first timepoint is the reference for every frame's elapsed time string.
                var timeline = Timeline.CreateFromFrames(experiment.Data.AllFrames).TimePoints;
                var first = timeline.Any() ? timeline.First() : default(Timepoint);
                var result = new List<VMImageViewPosition>();
                // Positions are ordered by well name with the AlphanumComparer, then by their
                // number in the well.
                foreach (var position in experiment.Data.Positions.OrderBy(p => p.WellName, new RENRIVAN.Common.CommonUtils.AlphanumComparer()).ThenBy(p => p.NumberInWell))
                {
                    var vmPosition = new VMImageViewPosition(position);
                    // For each position, the whole frame list is scanned and its own frames are
                    // taken in time-index order.
                    foreach (var frame in experiment.Data.AllFrames.Where(f => f.Position == position).OrderBy(f => f.TimeIndex))
                    {
                        var timepoint = timeline.FirstOrDefault(t => t.Index == frame.TimeIndex);
                        // The time string is the frame's timepoint time minus the first
                        // timepoint's time, formatted by PassedTimeStringHrsMin.
                        vmPosition.Frames.Add(new VMImageViewFrame(frame, vmPosition, timepoint, (timepoint.Time - first.Time).PassedTimeStringHrsMin()));
                    }
                    result.Add(vmPosition);
                }
                return result;
            });

            foreach (var position in positions)
            {
                // Owners are set before the handler is attached and before the position appears in
                // the bound collection.
                SetOwner(position);
                position.PropertyChanged += HandlePositionPropertyChanged;
                Positions.Add(position);
            }
            if (Positions.Any())
            {
                // Selecting it raises PropertyChanged, so HandlePositionPropertyChanged fills
                // Frames and selects its first frame.
                Positions.First().IsSelected = true;
            }
        }

        /// <summary>
        /// Reads the thumbnails of the given frames that have none yet.
        /// </summary>
        public void PopulateFrameThumbs(IEnumerable<VMImageViewFrame> frames)
        {
            // Each frame reads its thumbnail only while its Thumb is still null, so repeated calls
            // do no extra reading.
            foreach (var frame in frames)
            {
                frame.PopulateThumb();
            }
        }

        /// <summary>
        /// Shows what the position's well was given: a treatment, a dose or a control.
        /// </summary>
        private void SetOwner(VMImageViewPosition position)
        {
            // Treatment, dose and control are all matched by the position's well ID.
            int wellID = position.Model.WellID;
            // Without a treatment list, or with no treatment containing the well, Owner.Treatment
            // is left unset.
            var treatment = mExperiment.TreatmentList?.Treatments.FirstOrDefault(t => t.WellIDs.Contains(wellID));
            if (treatment != null)
            {
                position.Owner.Treatment = new VMTreatment(treatment, mExperiment.Vessel);
            }
            var conditions = mExperiment.ConditionsAndDoses;
            if (conditions != null)
            {
                // Doses of all conditions are searched together, and the first one whose wells
                // include this well wins.
                position.Owner.Dose = conditions.Conditions.SelectMany(c => c.Doses).FirstOrDefault(d => d.Wells.Any(w => w.ID == wellID));
                position.Owner.Control = conditions.Controls.FirstOrDefault(c => c.Wells.Any(w => w.ID == wellID));
            }
        }

        private void HandlePositionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property changes of a position leave Frames as it is.
            if (e.PropertyName != nameof(VMImageViewPosition.IsSelected))
            {
                return;
            }
            // Rebuilt from every selected position; for example, two selected positions with 3 and
            // 2 frames give 5 frames.
            Frames.Clear();
            foreach (var frame in Positions.Where(p => p.IsSelected).SelectMany(p => p.Frames))
            {
                Frames.Add(frame);
            }
            // Selects the first frame, or clears the selection when no selected position has
            // frames.
            SelectedFrameIndex = Frames.Any() ? 0 : -1;
        }

        private async Task ExportMovieAsync()
        {
            // The export view gets this view, so it can read the selection and frames from here.
            var vm = new VMMovieExport(this, mUIServices, mExperiment.Title);
            await mUIServices.Windows.Show(vm, this);
        }
    }

    /// <summary>
    /// The selected frame enlarged, drawn in its own colours.
    /// </summary>
    public class VMImageViewFrameView : VMBase
    {
        VMImageViewFrame mFrame;
        public VMImageViewFrame Frame
        {
            get => mFrame;
            set
            {
                // Image is re-announced only when Frame actually changes.
                if (SetProperty(ref mFrame, value))
                {
                    NotifyPropertyChanged(nameof(Image));
                }
            }
        }

        /// <summary>
        /// Rendered anew on each read rather than cached.
        /// </summary>
        public BitmapSource Image => GetBitmapSource();

        /// <summary>
        /// Null without a frame.
        /// </summary>
        public BitmapSource GetBitmapSource()
        {
            if (Frame == null)
            {
                return null;
            }
            // Uses the frame's cached colour range and palette, taken from its first channel.
            var coloring = Frame.Coloring;
            return Frame.Render(coloring.ColorRangeMin, coloring.ColorRangeMax, coloring.Palette);
        }
    }
}
