/*
 * Manages an ordered list of frames for export to image files or to a movie. Frames are turned
 * into export wrappers on a background job and placed in AddedFrames, which renumbers their
 * TimeIndex on every change. The frame in SelectedFrame is loaded into FrameScene by LoadFrame,
 * and edits made in the scene are written back to that frame. A one-shot timer steps the selection
 * through the list during playback. An export runs FrameExporter on a worker thread; the exporter
 * pulls each image through GetFrame, which runs ExporterGetFrame on the UI thread, and
 * ExporterCompleted reports the outcome and restores the selection and background.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using PIX = RENRIVAN.Common.ImageFileHandling;
using SIO = System.IO;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    // This is the "View Model" for the "Export" view.
    public class VMImageExportMain : VMHstudioMainView
    {
        /// <summary>
        /// A System.Timers timer fires on a thread-pool thread; it runs one-shot and its handler
        /// starts it again while mPlaybackTimerActive is set.
        /// </summary>
        private Timer mPlaybackTimer;
        /// <summary>
        /// Kept apart from the timer's Enabled state because the Elapsed handler restarts the
        /// timer; the handler reads this flag to decide whether to step and whether to restart.
        /// </summary>
        private bool mPlaybackTimerActive;

        /// <summary>
        /// Image export changes SelectedFrame once per exported frame, so the selection from before
        /// the export is stored here and put back by ExporterCompleted.
        /// </summary>
        private VMImageExportFrame mFrameBeforeExport;
        /// <summary>
        /// Non-null only while a transparent image export has replaced the scene background;
        /// ExporterCompleted restores the value and sets this back to null.
        /// </summary>
        private Color? mBackgroundColorBeforeExport;

        private FrameExporter mExporter;
        /// <summary>
        /// Tells ExporterCompleted whether to open MovieFileName or ExportFolder after a successful
        /// export.
        /// </summary>
        private bool mExportingMovie;

        /// <summary>
        /// Set by LoadFrame when the selected frame has any HolographicChannel; it backs
        /// SelectedFrameHasColoring and the availability of ruler, color bar, lighting and shiny
        /// surface.
        /// </summary>
        private bool mHasHolographic;
        private VMExportImagesView mExportImagesView;
        private VMExportMoviesView mExportMovieView;

        public VMFrameScene FrameScene { get; private set; }

        /// <summary>
        /// Set by both begin-export commands once the user confirms and cleared by
        /// ExporterCompleted; while true, a second begin command returns at once.
        /// </summary>
        private bool mExportInProgress;
        public bool ExportInProgress
        {
            get { return mExportInProgress; }
            set
            {
                mExportInProgress = value;
                NotifyPropertyChanged(nameof(ExportInProgress));
            }
        }

        private bool mIsPlaying;
        public bool IsPlaying
        {
            get { return mIsPlaying; }
            set
            {
                mIsPlaying = value;
                NotifyPropertyChanged(nameof(IsPlaying));
            }
        }

        private bool mRepeatPlayback = true;
        public bool RepeatPlayback
        {
            get { return mRepeatPlayback; }
            set
            {
                mRepeatPlayback = value;
                NotifyPropertyChanged(nameof(RepeatPlayback));
            }
        }

        /// <summary>
        /// The setter attaches the change handler to each collection assigned, so the list must be
        /// set through this property and not through the field.
        /// </summary>
        private ObservableCollection<VMImageExportFrame> mAddedFrames;
        public ObservableCollection<VMImageExportFrame> AddedFrames
        {
            get { return mAddedFrames; }
            set
            {
                mAddedFrames = value;
                mAddedFrames.CollectionChanged += delegate (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
                {
                    // The first frame added to an empty list, or the first one left after the
                    // selection was cleared, becomes the selected frame without any user action.
                    if (mSelectedFrame == null && mAddedFrames.Count > 0)
                        SelectedFrame = mAddedFrames[0];

                    // Pre-increment numbers frames from 1 in list order; for example, after the
                    // middle one of three frames is removed, the remaining two get 1 and 2.
                    int id = 0;
                    mAddedFrames.ForEach(f => f.TimeIndex = ++id);

                    NotifyPropertyChanged(nameof(AddedFramesCount));
                    NotifyPropertyChanged(nameof(HasAddedFrames));
                };
                // Assigning a new collection raises no CollectionChanged, so the setter raises the
                // count notifications itself.
                NotifyPropertyChanged(nameof(AddedFrames));
                NotifyPropertyChanged(nameof(AddedFramesCount));
                NotifyPropertyChanged(nameof(HasAddedFrames));
            }
        }

        public int AddedFramesCount
        {
            get { return mAddedFrames.Count; }
        }

        public bool HasAddedFrames
        {
            get { return mAddedFrames.Count > 0; }
        }

        private VMImageExportFrame mSelectedFrame;
        /// <summary>
        /// Runs only when the value changes: it moves IsActive from the old frame to the new one
        /// and rebuilds the scene through LoadFrame. Assigning the frame that is already selected
        /// does nothing, which is why the frame-changed handler calls LoadFrame directly.
        /// </summary>
        public VMImageExportFrame SelectedFrame
        {
            get { return mSelectedFrame; }
            set
            {
                if (mSelectedFrame != value)
                {
                    if (mSelectedFrame != null)
                        mSelectedFrame.IsActive = false;
                    mSelectedFrame = value;
                    if (mSelectedFrame != null)
                        mSelectedFrame.IsActive = true;

                    LoadFrame();

                    NotifyPropertyChanged(nameof(SelectedFrame));
                }
            }
        }

        /// <summary>
        /// Counts only the scene images LoadFrame created, so channels with no channel image are
        /// not included.
        /// </summary>
        public bool SelectedFrameHasChannels
        {
            get { return FrameScene.Images.Count > 0; }
        }

        public bool SelectedFrameHasColoring
        {
            get { return mHasHolographic; }
        }

        /// <summary>
        /// Rows highlighted in the list, which can be several; this is separate from SelectedFrame,
        /// the single frame shown in the scene. The list is replaced as a whole by
        /// FrameSelectionChangedItemsAction.
        /// </summary>
        private List<VMImageExportFrame> mSelectedFrames = new List<VMImageExportFrame>();
        public List<VMImageExportFrame> SelectedFrames
        {
            get { return mSelectedFrames; }
        }

        /// <summary>
        /// Given the list control's selected items, the action casts each one to VMImageExportFrame
        /// and stores a new list, which the highlighted-frame commands then read.
        /// </summary>
        public System.Action<object> FrameSelectionChangedItemsAction
        {
            get
            {
                return delegate (object o)
                {
                    mSelectedFrames = new List<VMImageExportFrame>(from VMImageExportFrame item in (o as IList<object>) select item);
                };
            }
        }

        private string mExportFolder;
        public string ExportFolder
        {
            get { return mExportFolder; }
            set
            {
                mExportFolder = value;
                NotifyPropertyChanged(nameof(ExportFolder));
            }
        }

        private bool mAppendFrameComments;
        public bool AppendFrameComments
        {
            get { return mAppendFrameComments; }
            set
            {
                mAppendFrameComments = value;
                NotifyPropertyChanged(nameof(AppendFrameComments));
            }
        }

        private bool mExportRawImages;
        /// <summary>
        /// When true, ExporterGetFrame renders each frame from its first channel's data instead of
        /// capturing the rendered scene.
        /// </summary>
        public bool ExportRawImages
        {
            get { return mExportRawImages; }
            set
            {
                mExportRawImages = value;
                NotifyPropertyChanged(nameof(ExportRawImages));
            }
        }

        private bool mExportRawImageUsePalette;
        /// <summary>
        /// Applies only to raw export of Gray32Float data: the frame's own palette is used in place
        /// of black and white.
        /// </summary>
        public bool ExportRawImageUsePalette
        {
            get { return mExportRawImageUsePalette; }
            set
            {
                mExportRawImageUsePalette = value;
                NotifyPropertyChanged(nameof(ExportRawImageUsePalette));
            }
        }

        private bool mExportRawImageUseBounds;
        /// <summary>
        /// Applies only to raw export of Gray32Float data: the frame's color range is used in place
        /// of the channel's minimum and maximum values.
        /// </summary>
        public bool ExportRawImageUseBounds
        {
            get { return mExportRawImageUseBounds; }
            set
            {
                mExportRawImageUseBounds = value;
                NotifyPropertyChanged(nameof(ExportRawImageUseBounds));
            }
        }

        private bool mExportTransparentImage;
        /// <summary>
        /// Used only by image export, which sets the background alpha to zero for the duration of
        /// the export; movie export leaves the background as it is.
        /// </summary>
        public bool ExportTransparentImage
        {
            get { return mExportTransparentImage; }
            set
            {
                mExportTransparentImage = value;
                NotifyPropertyChanged(nameof(ExportTransparentImage));
            }
        }

        /// <summary>
        /// Filled in the constructor from PIX.GetImageFormats; ExportImageFormat starts as the BMP
        /// entry, or null when that list has none.
        /// </summary>
        public IEnumerable<PIX.ImageFormat> ImageFormats { get; set; }

        private PIX.ImageFormat mExportImageFormat;
        public PIX.ImageFormat ExportImageFormat
        {
            get { return mExportImageFormat; }
            set
            {
                mExportImageFormat = value;
                NotifyPropertyChanged(nameof(ExportImageFormat));
            }
        }

        private string mMovieFileName;
        public string MovieFileName
        {
            get { return mMovieFileName; }
            set
            {
                mMovieFileName = value;
                NotifyPropertyChanged(nameof(MovieFileName));
            }
        }

        /// <summary>
        /// Passed to the .mp4 and .wmv exports as an int, so 29.97 becomes 29, and passed as a
        /// double to the .avi export.
        /// </summary>
        private double mMovieFrameRate;
        public double MovieFrameRate
        {
            get { return mMovieFrameRate; }
            set
            {
                mMovieFrameRate = value;
                NotifyPropertyChanged(nameof(MovieFrameRate));
            }
        }

        /// <summary>
        /// This flag, MovieQuality and MovieAverageBitrateKbps are passed together to DoMovieExport
        /// for .mp4 and .wmv files; the .avi path takes none of them.
        /// </summary>
        private bool mMovieUseQualityBasedEncoding = true;
        public bool MovieUseQualityBasedEncoding
        {
            get { return mMovieUseQualityBasedEncoding; }
            set
            {
                SetProperty(ref mMovieUseQualityBasedEncoding, value);
            }
        }

        private int mMovieQuality = 75;
        public int MovieQuality
        {
            get { return mMovieQuality; }
            set
            {
                SetProperty(ref mMovieQuality, value);
            }
        }

        private int mMovieAverageBitrateKbps = 16000;
        public int MovieAverageBitrateKbps
        {
            get { return mMovieAverageBitrateKbps; }
            set
            {
                SetProperty(ref mMovieAverageBitrateKbps, value);
            }
        }

        /// <summary>
        /// Each get creates a new command. Add commands are disabled while IsBusy, which
        /// AddFramesInteractiveAsync sets for the length of its job.
        /// </summary>
        public ICommand AddSelectedFramesCommand
        {
            get
            {
                return new RelayCommand(
                    async p => await AddFramesInteractiveAsync(Workspace.SelectedFrames),
                    p => Workspace.SelectedFrames.Count > 0 && !IsBusy);
            }
        }

        public ICommand AddCheckedFramesCommand
        {
            get
            {
                return new RelayCommand(
                    async p => await AddFramesInteractiveAsync(Workspace.CheckedFrames),
                    p => Workspace.HasCheckedFrames && !IsBusy);
            }
        }

        public ICommand AddAllFramesCommand
        {
            get
            {
                return new RelayCommand(
                    async p => await AddFramesInteractiveAsync(Workspace.Frames),
                    p => Workspace.HasFrames && !IsBusy);
            }
        }

        /// <summary>
        /// Removes the highlighted rows and then selects the row now at the first highlighted row's
        /// old position, moved back to the last row when that position is past the end. For
        /// example, with five frames and only the last highlighted, index 4 is removed, the count
        /// becomes 4, the loop lowers the index to 3 and that frame is selected.
        /// </summary>
        public ICommand RemoveHighlightedFramesCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p)
                    {
                        // Playback is stopped first so the timer cannot step the selection while
                        // rows are being removed.
                        StopPlaying();
                        if (mSelectedFrames.Count > 0)
                        {
                            int selectedTimeIndex = mAddedFrames.IndexOf(mSelectedFrames[0]);

                            if (mSelectedFrames.Count > 1)
                            {
                                // The selection is cleared before the frames are disposed, so
                                // SelectedFrame never points at a disposed frame.
                                if (mSelectedFrames.Contains(mSelectedFrame))
                                    SelectedFrame = null;
                                VMFrames.DisposeAll(mSelectedFrames);
                                // Several rows are removed by building a new collection through
                                // the setter instead of removing them one at a time.
                                AddedFrames = new ObservableCollection<VMImageExportFrame>(AddedFrames.Where(f => !mSelectedFrames.Contains(f)));
                            }
                            else
                            {
                                VMImageExportFrame highlighted = mSelectedFrames[0];
                                if (mSelectedFrame == highlighted)
                                    SelectedFrame = null;
                                highlighted.Dispose();
                                mAddedFrames.Remove(highlighted);
                            }
                            while (selectedTimeIndex > 0 && selectedTimeIndex >= mAddedFrames.Count) selectedTimeIndex--;
                            // When the list is now empty, the index is 0 and not below the count,
                            // so nothing is selected.
                            if (selectedTimeIndex < mAddedFrames.Count)
                                SelectedFrame = mAddedFrames[selectedTimeIndex];
                        }
                    },
                    p => mSelectedFrames.Count > 0);
            }
        }

        /// <summary>
        /// Stops playback, clears the selection, disposes every added frame and empties the list.
        /// </summary>
        public ICommand RemoveAllFramesCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p)
                    {
                        StopPlaying();
                        SelectedFrame = null;
                        VMFrames.DisposeAll(mAddedFrames);
                        mAddedFrames.Clear();
                    },
                    p => mAddedFrames.Count > 0);
            }
        }

        /// <summary>
        /// Copies the perspective currently shown in the scene to every added frame, including the
        /// selected one.
        /// </summary>
        public ICommand UsePerspectiveForAllCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p)
                    {
                        mAddedFrames.ForEach(f => f.ViewPerspective = FrameScene.ViewPerspective);
                    },
                    p => mAddedFrames.Count > 0);
            }
        }

        public ICommand UsePerspectiveForHighlightedCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p)
                    {
                        mSelectedFrames.ForEach(f => f.ViewPerspective = FrameScene.ViewPerspective);
                    },
                    p => mSelectedFrames.Count > 0);
            }
        }

        /// <summary>
        /// Copies the scene's palette and color range to every added frame through SetColoring.
        /// </summary>
        public ICommand UseColoringForAllCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p)
                    {
                        mAddedFrames.ForEach(f => f.SetColoring(FrameScene.PaletteItems, FrameScene.ColorRangeMin, FrameScene.ColorRangeMax));
                    },
                    p => mAddedFrames.Count > 0);
            }
        }

        public ICommand UseColoringForHighlightedCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p)
                    {
                        mSelectedFrames.ForEach(f => f.SetColoring(FrameScene.PaletteItems, FrameScene.ColorRangeMin, FrameScene.ColorRangeMax));
                    },
                    p => mSelectedFrames.Count > 0);
            }
        }

        /// <summary>
        /// Playback needs at least two frames; Play and Pause each carry a label, an icon loaded
        /// from an application pack URI, and a tooltip text.
        /// </summary>
        public ICommand PlayCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p) { StartPlaying(); },
                    p => mAddedFrames.Count > 1 && !mIsPlaying,
                    "Play", new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Hstudio/play.ico")), "Plays added images");
            }
        }

        public ICommand PauseCommand
        {
            get
            {
                return new RelayCommand(
                    delegate (object p) { StopPlaying(); },
                    p => mAddedFrames.Count > 1 && mIsPlaying,
                    "Pause", new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Hstudio/pause.ico")), "Pauses playback");
            }
        }



        /// <summary>
        /// Shows the image export options window only when HasWindow reports it is not already
        /// shown.
        /// </summary>
        public ICommand OpenImageExportCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        if (!mUIServices.Windows.HasWindow(mExportImagesView, true))
                        {
                            mUIServices.Windows.Show(mExportImagesView, this.Main);
                        }
                    },
                    p => !IsBusy
                );
            }
        }

        public ICommand OpenMovieExportCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        if (!mUIServices.Windows.HasWindow(mExportMovieView, true))
                        {
                            mUIServices.Windows.Show(mExportMovieView, this.Main);
                        }
                    },
                    p => !IsBusy
                );
            }
        }

        public ICommand BrowseImageFolderCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        // An empty or null folder means the dialog was cancelled, so ExportFolder
                        // is kept.
                        string folder = mUIServices.FolderDialogs.ShowDialog("Select a destination folder", null, this.Main);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            ExportFolder = folder;
                        }
                    });
            }
        }

        public ICommand BrowseMovieFileNameCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        var saveMovieDialogService = new SaveMovieDialog(mUIServices.FileDialogs);
                        // The dialog starts with the current movie file name, or a default name
                        // when none is set.
                        string fileName = saveMovieDialogService.Show(string.IsNullOrWhiteSpace(MovieFileName) ? "App Suite movie" : MovieFileName, this.Main);
                        if (fileName != null)
                        {
                            MovieFileName = fileName;
                        }
                    });
            }
        }

        public ICommand BeginImageExportCommand
        {
            get
            {
                // Enabled when frames are added and a folder is set. The command closes the
                // options window and stops playback, then checks the folder: a non-empty folder or
                // an unclear access problem asks Yes/No with No as the default, and a missing
                // folder shows a notice and stops. Any other check result goes straight to the
                // export.
                return new RelayCommand(
                    async p =>
                    {
                        if (ExportInProgress)
                        {
                            return;
                        }

                        mExportImagesView.CloseView();

                        StopPlaying();

                        MessageResult messageResult = MessageResult.Yes;
                        ModelExportPathChecks.ExportDestinationErrors exportErrors = ModelExportPathChecks.CheckExportFolder(ExportFolder);
                        if (exportErrors == ModelExportPathChecks.ExportDestinationErrors.DirectoryNotEmpty)
                        {
                            messageResult = mUIServices.MessageBoxes.Show(
                                "Export",
                                $"The specified folder \"{ExportFolder}\" is not empty. Do you want to export into that folder anyway?",
                                null,
                                MessageIcon.Warning,
                                MessageOptions.YesNo,
                                MessageResult.No,
                                Main);
                        }
                        else if (exportErrors == ModelExportPathChecks.ExportDestinationErrors.DirectoryNotFound)
                        {
                            mUIServices.MessageBoxes.Show(
                                "Export",
                                $"The specified folder \"{ExportFolder}\" could not be found. Please specify another folder.",
                                null,
                                MessageIcon.Exclamation,
                                Main);

                            messageResult = MessageResult.No;
                        }
                        else if (exportErrors == ModelExportPathChecks.ExportDestinationErrors.Other)
                        {
                            messageResult = mUIServices.MessageBoxes.Show(
                                "Export",
                                $"There might be a problem accessing the specified folder \"{ExportFolder}\". Do you want to export into that folder anyway?",
                                null,
                                MessageIcon.Warning,
                                MessageOptions.YesNo,
                                MessageResult.No,
                                Main);
                        }

                        if (messageResult == MessageResult.Yes)
                        {
                            mExportingMovie = false;
                            ExportInProgress = true;

                            // Stored for ExporterCompleted, because each exported frame is
                            // selected in turn while the export runs.
                            mFrameBeforeExport = SelectedFrame;

                            if (ExportTransparentImage)
                            {
                                Color c = FrameScene.BackgroundColor;
                                // Keeps the background's RGB and sets alpha to zero; the original
                                // color is saved so ExporterCompleted can put it back.
                                Color trans = new Color() { R = c.R, G = c.G, B = c.B, A = 0 };
                                mBackgroundColorBeforeExport = c;
                                FrameScene.BackgroundColor = trans;
                            }

                            Job job = new Job("Export images", true);
                            try
                            {
                                // The frame models are listed inside the worker task; the exporter
                                // then requests each rendered image through GetFrame, which runs
                                // on the UI thread.
                                job.Task = Task.Run(() => mExporter.DoImageExport(
                                    AddedFrames.Select(f => f.Model).ToList(),
                                    ExportFolder,
                                    AppendFrameComments,
                                    ExportImageFormat,
                                    job.Cancellation,
                                    job.ProgressReport));

                                // The progress dialog is shown at once, with a zero delay.
                                mUIServices.JobDialogs.DialogFor(job, null).Show(TimeSpan.Zero);

                                // Awaiting resumes on the UI thread. Success, cancellation and any
                                // other exception all end in ExporterCompleted, so
                                // ExportInProgress is always cleared and the selection restored.
                                await job.Task;
                                ExporterCompleted(cancel: false, e: null);
                            }
                            catch (OperationCanceledException)
                            {
                                ExporterCompleted(cancel: true, e: null);
                            }
                            catch (Exception ex)
                            {
                                ExporterCompleted(cancel: false, e: ex);
                            }
                        }
                    },
                    p => AddedFrames.Count > 0 && ExportFolder != null && ExportFolder.Length > 0);
            }
        }

        public ICommand BeginMovieExportCommand
        {
            get
            {
                // Enabled when frames are added and a movie file name is set. After closing the
                // options window and stopping playback, an existing file or an unclear path
                // problem asks for confirmation, and the file name's extension then picks the
                // encoder.
                return new RelayCommand(
                    async p =>
                    {
                        if (ExportInProgress)
                        {
                            return;
                        }

                        mExportMovieView.CloseView();


                        StopPlaying();

                        MessageResult messageResult = MessageResult.Yes;
                        ModelExportPathChecks.ExportDestinationErrors exportErrors = ModelExportPathChecks.CheckExportFile(MovieFileName);
                        if (exportErrors == ModelExportPathChecks.ExportDestinationErrors.FileExists)
                        {
                            messageResult = mUIServices.MessageBoxes.Show(
                                "Export",
                                $"The specified file \"{MovieFileName}\" already exists. Do you want to overwrite it?",
                                null,
                                MessageIcon.Warning,
                                MessageOptions.YesNo,
                                MessageResult.No,
                                Main);
                        }
                        else if (exportErrors == ModelExportPathChecks.ExportDestinationErrors.Other)
                        {
                            messageResult = mUIServices.MessageBoxes.Show(
                                "Export",
                                $"There might be a problem accessing the specified file path \"{MovieFileName}\". Do you want to export to that path anyway?",
                                null,
                                MessageIcon.Warning,
                                MessageOptions.YesNo,
                                MessageResult.No,
                                Main);
                        }

                        if (messageResult == MessageResult.Yes)
                        {
                            mExportingMovie = true;
                            ExportInProgress = true;

                            mFrameBeforeExport = SelectedFrame;

                            Job job = new Job("Export movie", true);
                            try
                            {
                                // The extension comparison ignores case, so "clip.MP4" takes the
                                // H.264 path.
                                if (MovieFileName.EndsWith(".mp4", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    job.Task = Task.Run(() => mExporter.DoMovieExport(
                                        AddedFrames.Select(f => f.Model).ToList(),
                                        FrameExporter.MovieFormat.H264_MPEG4_AVC,
                                        MovieFileName,
                                        (int)MovieFrameRate,
                                        MovieUseQualityBasedEncoding,
                                        MovieQuality,
                                        MovieAverageBitrateKbps,
                                        job.Cancellation,
                                        job.ProgressReport));
                                }
                                else if (MovieFileName.EndsWith(".wmv", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    job.Task = Task.Run(() => mExporter.DoMovieExport(
                                        AddedFrames.Select(f => f.Model).ToList(),
                                        FrameExporter.MovieFormat.WindowsMediaVideo9,
                                        MovieFileName,
                                        (int)MovieFrameRate,
                                        MovieUseQualityBasedEncoding,
                                        MovieQuality,
                                        MovieAverageBitrateKbps,
                                        job.Cancellation,
                                        job.ProgressReport));
                                }
                                else if (MovieFileName.EndsWith(".avi", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The .avi path gets the frame rate as a double and a fixed
                                    // false flag, and takes none of the encoding settings.
                                    job.Task = Task.Run(() => mExporter.DoMovieExportAVI(
                                        AddedFrames.Select(f => f.Model).ToList(),
                                        MovieFileName,
                                        MovieFrameRate,
                                        false,
                                        job.Cancellation,
                                        job.ProgressReport));
                                }
                                else
                                {
                                    mUIServices.MessageBoxes.Show(
                                        "Export",
                                        $"The file name should end with .mp4, .wmv or .avi.",
                                        null,
                                        MessageIcon.Exclamation,
                                        Main);

                                    // An unknown extension ends as a cancelled export:
                                    // ExportInProgress is cleared and the selection restored, no
                                    // success message is shown and no progress dialog is opened.
                                    ExporterCompleted(cancel: true, e: null);
                                    return;
                                }

                                mUIServices.JobDialogs.DialogFor(job, null).Show(TimeSpan.Zero);

                                await job.Task;
                                ExporterCompleted(cancel: false, e: null);
                            }
                            catch (OperationCanceledException)
                            {
                                ExporterCompleted(cancel: true, e: null);
                            }
                            catch (Exception ex)
                            {
                                ExporterCompleted(cancel: false, e: ex);
                            }
                        }
                    },
                    p => AddedFrames.Count > 0 && MovieFileName != null && MovieFileName.Length > 0);
            }
        }


        /// <summary>
        /// Creates the two options view models with a back reference to this instance and a scene
        /// with 3D, color bar, ruler and info turned on. It then connects scene changes, the frame
        /// list, database and frame events, the playback timer and the exporter, and sets defaults.
        /// </summary>
        public VMImageExportMain(VMHstudio main, IWorkspace workspace, IUIServices uiServices)
            : base(main, workspace, uiServices)
        {
            mExportImagesView = new VMExportImagesView() { Main = this };
            mExportMovieView = new VMExportMoviesView() { Main = this };

            FrameScene = new VMFrameScene();
            FrameScene.Enable3D = true;
            FrameScene.ShowColorBar = true;
            FrameScene.ShowRuler = true;
            FrameScene.ShowInfo = true;

            // Scene edits are copied to the selected frame so each frame keeps its own
            // perspective, color range and palette. The copy is skipped while SuppressRender is
            // set, which LoadFrame does while it pushes a frame's values into the scene; without
            // that check, loading would write the same values back.
            FrameScene.PropertyChanged += delegate (object sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (!FrameScene.SuppressRender && mSelectedFrame != null)
                {
                    if (args.PropertyName == nameof(VMFrameScene.ViewPerspective))
                        mSelectedFrame.ViewPerspective = FrameScene.ViewPerspective;

                    else if (args.PropertyName == nameof(VMFrameScene.ColorRangeMax))
                        mSelectedFrame.ColorRangeMax = FrameScene.ColorRangeMax;

                    else if (args.PropertyName == nameof(VMFrameScene.ColorRangeMin))
                        mSelectedFrame.ColorRangeMin = FrameScene.ColorRangeMin;

                    else if (args.PropertyName == nameof(VMFrameScene.PaletteItems))
                        mSelectedFrame.PaletteItems = FrameScene.PaletteItems;
                }
            };

            // Assigned through the property so the CollectionChanged handler is attached.
            AddedFrames = new ObservableCollection<VMImageExportFrame>();

            // When frames are deleted from the database, any matching added frame is found by its
            // Guid, unselected if it is the selected frame, disposed and removed; the int in each
            // tuple is not used.
            ModelDatabaseLister.FramesDeletedStatic += delegate (List<(Guid, int)> frames)
            {
                foreach (Guid guid in frames.Select(f => f.Item1))
                {
                    VMImageExportFrame existing = (VMImageExportFrame)VMFrames.Find(AddedFrames, guid);
                    if (existing != null)
                    {
                        if (SelectedFrame == existing)
                        {
                            SelectedFrame = null;
                        }
                        existing.Dispose();
                        AddedFrames.Remove(existing);
                    }
                }
            };

            // Any change to the selected frame's model reloads the scene, whatever the change
            // type.
            ModelFrame.FrameChangedStatic += delegate (Guid guid, ModelFrame.FrameChange change, object arg)
            {
                if (SelectedFrame != null && SelectedFrame.Model.GUID == guid)
                    LoadFrame();
            };

            // A 25 ms one-shot interval allows at most about 40 steps per second; fewer happen,
            // because the next interval starts only after a step has run.
            mPlaybackTimer = new Timer(25);
            mPlaybackTimer.AutoReset = false;
            mPlaybackTimer.Elapsed += delegate (object s, ElapsedEventArgs e)
            {
                if (Application.Current != null)
                {
                    // Invoke blocks until the step has run on the UI thread at Input priority, so
                    // steps cannot pile up behind a slow frame load.
                    Application.Current.Dispatcher.Invoke(delegate ()
                    {
                        if (mPlaybackTimerActive && AddedFramesCount > 1)
                        {
                            // Moves to the next index and wraps to 0 past the end. With three
                            // frames and index 2 selected, the index becomes 3 and wraps to 0;
                            // without repeat, playback stops but frame 0 is still shown. With
                            // nothing selected, stepping starts at index 1.
                            int id = SelectedFrame != null ? AddedFrames.IndexOf(SelectedFrame) : 0;
                            id++;
                            if (id >= AddedFrames.Count)
                            {
                                id = 0;
                                if (!RepeatPlayback) StopPlaying();
                            }
                            SelectedFrame = AddedFrames[id];
                        }
                    }, System.Windows.Threading.DispatcherPriority.Input);

                    // The flag is read after the step has run, so a StopPlaying during that step,
                    // such as at the end of a non-repeating run, stops the restart.
                    if (mPlaybackTimerActive)
                        mPlaybackTimer.Start();
                }
            };

            mExporter = new FrameExporter();
            // Called from the exporter's worker thread. Dispatcher.Invoke blocks that thread until
            // ExporterGetFrame has run on the UI thread at Background priority, so queued work of
            // higher priority, including rendering, runs before it.
            mExporter.GetFrame = f => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Func<BitmapSource>(() => ExporterGetFrame(f))) as BitmapSource;

            AppendFrameComments = true;

            ImageFormats = PIX.GetImageFormats();
            ExportImageFormat = ImageFormats.FirstOrDefault(f => f.Format == PIX.ImageFormats.BMP);

            MovieFrameRate = 15;
        }

        /// <summary>
        /// Skips frames already in the list, turns the rest into export wrappers on a background
        /// job, then adds them on the UI thread and returns them. Frames without channels are
        /// dropped silently. For example, ten frames with three already added and one without
        /// channels add six. Cancellation or an error adds nothing and returns an empty list.
        /// </summary>
        public async Task<List<VMImageExportFrame>> AddFramesInteractiveAsync(IEnumerable<VMFrame> frames)
        {
            // The query is deferred, so it is enumerated on the worker thread: once by Count and
            // once by the loop.
            var newModelFrames = frames
            .Where(f => !VMFrames.ContainsFrame(mAddedFrames, f))
            .Select(f => f.Model);

            var job = new Job<List<VMImageExportFrame>>(
                "Add frames",
                true);
            job.Operation = "Adding frames...";

            try
            {
                IsBusy = true;

                job.Task = Task.Run(
                    () =>
                    {
                        var result = new List<VMImageExportFrame>();

                        var progress = new ProgressGenerator(job.ProgressReport);
                        // Progress is prepared for the number of candidate frames, counting frames
                        // that are skipped for having no channels.
                        progress.PrepareTicks(newModelFrames.Count(), 100);

                        foreach (ModelFrame frame in newModelFrames)
                        {
                            progress.Tick();
                            // Cancelling throws, so the frames built so far are discarded and none
                            // are added.
                            job.Cancellation.ThrowIfCancellationRequested();

                            if (frame.HasChannels)
                            {
                                result.Add(new VMImageExportFrame(frame));
                            }
                        }

                        return result;
                    });
                mUIServices.JobDialogs.DialogFor(job).Show(TimeSpan.FromMilliseconds(500));

                List<VMImageExportFrame> vmFrames = await job.Task;

                // Frames are added one at a time, so each add raises CollectionChanged, which
                // renumbers the list and selects the first frame when nothing is selected.
                vmFrames.ForEach(f => mAddedFrames.Add(f));
                return vmFrames;
            }
            catch (OperationCanceledException)
            {
                // Uh-oh.  We were interrupted.
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unknown exception adding frames: " + ex.ToString());
                mUIServices.MessageBoxes.Show(
                    "Error",
                    "An unexpected error was encountered.",
                    ex.ToString(),
                    MessageIcon.Error,
                    Main);
            }
            finally
            {
                // IsBusy is reset on every path, which enables the add and open-window commands
                // again.
                IsBusy = false;
            }

            return new List<VMImageExportFrame>();
        }

        /// <summary>
        /// Leaving the view stops playback so the timer no longer changes the selection.
        /// </summary>
        protected override void OnViewDeActivation()
        {
            StopPlaying();
        }

        /// <summary>
        /// Rebuilds the scene from the selected frame. Rendering is suppressed from the start,
        /// which also stops the scene's PropertyChanged handler from writing the loaded values back
        /// into the frame. Old scene images are disposed and cleared, and one image is created for
        /// each channel that returns a channel image.
        /// </summary>
        private void LoadFrame()
        {
            FrameScene.SuppressRender = true;

            foreach (VMFrameSceneImage image in FrameScene.Images)
            {
                image.Dispose();
            }
            FrameScene.Images.Clear();

            if (mSelectedFrame != null)
            {
                foreach (FrameChannel channel in mSelectedFrame.Model.Channels)
                {
                    ChannelImage channelImage = channel.GetChannelImage();
                    if (channelImage != null)
                    {
                        var image = new VMFrameSceneImage(channelImage);
                        FrameScene.Images.Add(image);

                        // Holographic channels get height and the frame's color range and palette,
                        // and are handed to the scene for histogram, coloring and Z scale.
                        if (channel is HolographicChannel)
                        {
                            image.HasHeight = true;
                            image.ColorRangeMax = mSelectedFrame.ColorRangeMax;
                            image.ColorRangeMin = mSelectedFrame.ColorRangeMin;
                            image.PaletteItems = mSelectedFrame.PaletteItems;
                            FrameScene.UseHistogram(image);
                            FrameScene.UseColoring(image);
                            FrameScene.UseZscale(image);
                        }
                    }
                }

                // Based on the frame's channels and not on the images created, so a holographic
                // channel whose image is null still counts.
                mHasHolographic = mSelectedFrame.Model.Channels.FirstOrDefault(c => c is HolographicChannel) != null;
                FrameScene.ViewPerspective = mSelectedFrame.ViewPerspective;
                FrameScene.Enable3DAvailable = true;
                FrameScene.RotateAvailable = true;
                FrameScene.ShowRulerAvailable = mHasHolographic;
                FrameScene.ShowColorBarAvailable = mHasHolographic;
                FrameScene.ShowInfoAvailable = true;
                FrameScene.LightningAvailable = mHasHolographic;
                FrameScene.ShinySurfaceAvailable = mHasHolographic;
            }
            else
            {
                // With no selection, every scene option is made unavailable and the scene stays
                // empty.
                mHasHolographic = false;
                FrameScene.Enable3DAvailable = false;
                FrameScene.RotateAvailable = false;
                FrameScene.ShowRulerAvailable = false;
                FrameScene.ShowColorBarAvailable = false;
                FrameScene.ShowInfoAvailable = false;
                FrameScene.LightningAvailable = false;
                FrameScene.ShinySurfaceAvailable = false;
            }

            UpdateInfoText();

            NotifyPropertyChanged(nameof(SelectedFrameHasChannels));
            NotifyPropertyChanged(nameof(SelectedFrameHasColoring));

            // Re-enabled only after all images and settings are in place.
            FrameScene.SuppressRender = false;
        }

        /// <summary>
        /// Builds the scene's info lines: project name, group name, a blank line, then number and
        /// date, then channel name, magnification and size for each image. Labels and values are
        /// joined by "[:]". With nothing selected the list is empty.
        /// </summary>
        private void UpdateInfoText()
        {
            List<string> lines = new List<string>();

            if (mSelectedFrame != null)
            {
                lines.Add(mSelectedFrame.Group.Project.Name);
                lines.Add(mSelectedFrame.Group.Name);
                lines.Add("");
                lines.Add("No.[:]" + mSelectedFrame.Number.ToString());
                lines.Add("Date[:]" + mSelectedFrame.CreateDateTime);
                {
                    foreach (var image in FrameScene.Images)
                    {
                        string size = image.ChannelImage.Width + "x" + image.ChannelImage.Height + " pxl";
                        // With a scale set, size is in micrometres rounded by the "#" format; for
                        // example 512 px at 0.2 µm per pixel gives 102.4, shown as "102".
                        if (image.XYscaleUmPerPixel > 0) size = (image.ChannelImage.Width * image.XYscaleUmPerPixel).ToString("#") + "x" + (image.ChannelImage.Height * image.XYscaleUmPerPixel).ToString("#") + " µm";
                        if (image.ChannelImage.SourceChannel != null)
                            lines.Add("Channel[:]" + image.ChannelImage.SourceChannel.Name + " (x" + image.ChannelImage.SourceChannel.LensMagnification + ")");
                        lines.Add("Size[:]" + size);
                        lines.Add("");
                    }
                }
            }

            FrameScene.InfoText = lines;
        }

        /// <summary>
        /// Enabling the timer starts it; from then on the Elapsed handler restarts it after each
        /// step.
        /// </summary>
        private void StartPlaying()
        {
            mPlaybackTimerActive = true;
            mPlaybackTimer.Enabled = true;
            IsPlaying = true;
        }

        /// <summary>
        /// Requery is forced because playback can stop inside the timer step and not through a user
        /// action, and Play and Pause must re-evaluate whether they can run.
        /// </summary>
        private void StopPlaying()
        {
            mPlaybackTimerActive = false;
            mPlaybackTimer.Enabled = false;
            IsPlaying = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs on the UI thread for each frame the exporter requests. Raw mode converts the first
        /// channel's data directly. Otherwise the frame is selected, which loads it into the scene
        /// with its own settings, and the scene view is captured. The result is frozen so the
        /// worker thread can use it.
        /// </summary>
        private BitmapSource ExporterGetFrame(ModelFrame frame)
        {
            // This is called from the FrameExporter - here we must retrieve the frame using the UI thread!

            BitmapSource result = null;

            if (ExportRawImages)
            {
                if (frame.HasChannels)
                {
                    // Only the first channel is exported in raw mode.
                    ChannelImage channelImage = frame.Channels.First().GetChannelImage();
                    if (channelImage != null)
                    {
                        RENRIVAN.Common.ImageData imageData = channelImage.GetData();
                        if (imageData != null)
                        {
                            if (imageData.ValidUnmanaged && imageData.Format == PixelFormats.Gray32Float)
                            {
                                // Float data is mapped between min and max through the palette;
                                // without the bounds and palette options this is the channel's own
                                // range and black and white.
                                float min = channelImage.MinValue;
                                float max = channelImage.MaxValue;
                                List<RENRIVAN.Common.PaletteItem> palette = RENRIVAN.Common.PaletteItem.BlackWhite;

                                if (ExportRawImageUseBounds || ExportRawImageUsePalette)
                                {
                                    // The added frame holding this model supplies the range and
                                    // palette when either option is on.
                                    var vmFrame = mAddedFrames.SingleOrDefault(f => f.Model == frame);
                                    if (ExportRawImageUseBounds)
                                    {
                                        min = vmFrame.ColorRangeMin;
                                        max = vmFrame.ColorRangeMax;
                                    }
                                    if (ExportRawImageUsePalette)
                                        palette = vmFrame.PaletteItems;
                                }

                                result = RENRIVAN.ImageApplications.Utils.GraphicsTools.FloatMatrixToBitmapIndexed(
                                    imageData.Data,
                                    imageData.DataRowStridePixels,
                                    new RENRIVAN.ImageProcessing.IntRect(imageData.Rect),
                                    min, max, RENRIVAN.ImageApplications.Utils.GraphicsTools.PaletteItemsToBitmapPalette(palette));
                            }
                            else if (imageData.ValidManagedBitmap)
                            {
                                // Data that is already a managed bitmap is returned as it is.
                                result = imageData.Bitmap;
                            }
                            imageData.Dispose();
                        }
                    }
                }
            }
            else
            {
                // Selecting by ID runs LoadFrame at once through the setter, so the scene shows
                // this frame before it is captured.
                SelectedFrame = mAddedFrames.SingleOrDefault(f => f.ID == frame.ID);

                result = FrameScene.GetSceneViewAsImage();
            }

            if (result != null)
            {
                // Freezing makes the bitmap usable from threads other than the UI thread, where
                // the exporter receives it.
                result.Freeze();
            }

            return result;
        }

        /// <summary>
        /// Handles every end of an export. An error shows its details; success shows a message and
        /// then passes the movie file or the export folder to Process.Start, logging a failure to
        /// the console; cancellation shows nothing. Then it clears ExportInProgress, restores the
        /// selection and restores the background.
        /// </summary>
        private void ExporterCompleted(bool cancel, Exception e)
        {
            if (e != null)
            {
                mUIServices.MessageBoxes.Show(
                    "Error",
                    "An error occured during export.",
                    e.ToString(),
                    MessageIcon.Error,
                    Main);
            }
            else
            {
                if (!cancel)
                {
                    mUIServices.MessageBoxes.Show(
                        "Success",
                        "Export completed successfully.",
                        null,
                        MessageIcon.Information,
                        Main);

                    try
                    {
                        if (mExportingMovie)
                            Process.Start(MovieFileName);
                        else
                            Process.Start(this.ExportFolder);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("VMImageExportMain: Could not go to movie / image folder. " + ex.ToString());
                    }

                }
            }

            ExportInProgress = false;

            // When nothing was selected before the export, the first added frame is selected
            // afterwards.
            if (mFrameBeforeExport == null && AddedFrames.Count > 0)
                mFrameBeforeExport = AddedFrames[0];

            SelectedFrame = mFrameBeforeExport;

            if (mBackgroundColorBeforeExport != null)
            {
                // Restored only after a transparent image export, and then cleared so a later
                // export does not restore a stale color.
                FrameScene.BackgroundColor = mBackgroundColorBeforeExport.Value;
                mBackgroundColorBeforeExport = null;
            }
        }

        /// <summary>
        /// Options view model for the image export window; Main is set by VMImageExportMain's
        /// constructor to the owning instance.
        /// </summary>
        public class VMExportImagesView : VMView
        {
            public VMImageExportMain Main { get; set; }

            public VMExportImagesView() { }
        }

        /// <summary>
        /// Options view model for the movie export window; Main is set by VMImageExportMain's
        /// constructor to the owning instance.
        /// </summary>
        public class VMExportMoviesView : VMView
        {
            public VMImageExportMain Main { get; set; }

            public VMExportMoviesView() { }
        }
    }
}
