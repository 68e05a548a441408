/*
 * Shows one frame's channel images in a 3D-capable scene and lets the user recompute, recolor and
 * recalibrate holographic images. Setting ViewedFrame rebuilds FrameScene from the frame's
 * channels and picks the first holographic channel as the working channel. For a single-channel
 * hologram it also derives calculation settings from the image database and pushes them into the
 * shared reconstructor. Editing calculation settings recomputes the shown frame on the thread pool
 * and swaps the result into the scene. Batch commands confirm with the user, then run a job that
 * saves results, coloring or refractive indexes to many frames. A static frame-change event
 * reloads the scene when the viewed frame's reconstruction or coloring changes elsewhere.
 */
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.ImageDatabase;
using RENRIVAN.Reconstruction;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Keeps mHolographicChannel, mReconstructor and CalculationSettings in step. The one
    /// reconstructor instance serves both the viewed frame and every frame of a batch, with its
    /// settings rewritten from the target channel before each use.
    /// </summary>
    public class VMViewImagesMain : VMHstudioMainView
    {
        /// <summary>
        /// The first holographic channel of the viewed frame, or null. HasColoring, HasCalibration,
        /// HasCalculation, the Z scale and single-frame recalculation all depend on it.
        /// </summary>
        private HolographicChannel mHolographicChannel;
        /// <summary>
        /// Ticks every 25 ms at input priority and steps the workspace to the next frame. The
        /// handler also checks mScrollTimerActive, so it acts only while AutoScroll is on.
        /// </summary>
        private DispatcherTimer mScrollTimer;
        private Boolean mScrollTimerActive = false;
        /// <summary>
        /// Its Settings property is overwritten from the target channel before each calibration or
        /// calculation. Whatever settings it holds therefore belong to the last channel processed.
        /// </summary>
        private HolographicReconstructor mReconstructor;
        private ModelFrame mFrame;
        private double mRefIndexMedium;
        private double mRefIndexCells;
        /// <summary>
        /// Focal-distance limits read from the reconstructor once it has a channel's settings or
        /// after recalibration. They keep their old values when a newly viewed frame has no
        /// single-channel hologram.
        /// </summary>
        private double mSoftwareFocusLowLimit;
        private double mSoftwareFocusHighLimit;
        /// <summary>
        /// True while ReconstructUpdateAsync is computing; it is cleared in that method's finally
        /// block.
        /// </summary>
        private bool mIsCalculating;

        #region Constructor

        /// <summary>
        /// Turns on 3D, color bar, ruler and info in the scene by default. It then wires three
        /// event paths: the static frame-change event, the auto-scroll timer, and settings edits
        /// that trigger a recompute without recalibration.
        /// </summary>
        public VMViewImagesMain(VMHstudio main, HolographicReconstructor reconstructor, IWorkspace workspace, IUIServices uiServices) : base(main, workspace, uiServices)
        {
            mReconstructor = reconstructor;
            FrameScene = new VMFrameScene();
            CalculationSettings = new VMUserCalculationSettings();

            FrameScene.Enable3D = true;
            FrameScene.ShowColorBar = true;
            FrameScene.ShowRuler = true;
            FrameScene.ShowInfo = true;

            // The event is static and fires for every frame, so the handler compares GUIDs and
            // reacts only for the frame currently shown. With no viewed frame it does nothing.
            ModelFrame.FrameChangedStatic += (guid, change, arg) =>
            {
                if ((ViewedFrame != null) && (ViewedFrame.GUID == guid))
                {
                    HandleFrameChanged(change);
                }
            };

            mScrollTimer = new DispatcherTimer(DispatcherPriority.Input);
            mScrollTimer.Interval = TimeSpan.FromMilliseconds(25);
            mScrollTimer.Tick += (sender, e) =>
            {
                if (mScrollTimerActive)
                {
                    (Workspace as VMRegularWorkspace).SelectNextFrame();
                }
            };

            // Each settings edit executes a fresh ReconstructUpdateCommand, that is
            // ReconstructUpdateAsync with recalibrate false, on the currently viewed channel.
            CalculationSettings.SettingsChanged += () =>
            {
                ReconstructUpdateCommand.Execute(null);
            };
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Assigning a different frame rebuilds the whole scene through LoadDataFromFrame.
        /// Assigning the same reference again, including null twice, is ignored and raises no
        /// notification.
        /// </summary>
        public ModelFrame ViewedFrame
        {
            get
            {
                return mFrame;
            }
            set
            {
                if (mFrame != value)
                {
                    mFrame = value;
                    LoadDataFromFrame();
                    NotifyPropertyChanged(nameof(ViewedFrame));
                }
            }
        }

        public VMFrameScene FrameScene { get; private set; }

        /// <summary>
        /// Starting or stopping auto scroll also enables or disables the timer. OnViewDeActivation
        /// switches it off when the view is left.
        /// </summary>
        public Boolean AutoScroll
        {
            get => mScrollTimerActive;
            set
            {
                if (mScrollTimerActive != value)
                {
                    mScrollTimerActive = value;
                    mScrollTimer.IsEnabled = value;
                    NotifyPropertyChanged(nameof(AutoScroll));
                }
            }
        }

        public Boolean HasImages => FrameScene.Images.Count > 0;

        /// <summary>
        /// True only when a holographic channel exists and one of the scene images was built from
        /// it. A holographic channel that produced no image gives false.
        /// </summary>
        public Boolean HasColoring => (mHolographicChannel != null && FrameScene.Images.Any(i => i.ChannelImage.SourceChannel == mHolographicChannel));

        public Boolean IsDeveloperMode => Main.IsDeveloperMode;

        public Boolean HasCalibration => mHolographicChannel != null;

        /// <summary>
        /// Only single-channel holograms can be recalculated, because ReconstructUpdateAsync and
        /// the batch loop act on HolographicSingleChannel alone.
        /// </summary>
        public Boolean HasCalculation => mHolographicChannel is HolographicSingleChannel;

        /// <summary>
        /// Every assignment recomputes the scene's Z scale from both indices and notifies, even
        /// when the value is unchanged. Without a holographic channel only the stored value
        /// changes.
        /// </summary>
        public double RefIndexMedium
        {
            get => mRefIndexMedium;
            set
            {
                mRefIndexMedium = value;
                if (mHolographicChannel != null)
                {
                    FrameScene.ZscaleUmPerPixelValue = mHolographicChannel.GetZScaleUmPerPixelValue(RefIndexCells, RefIndexMedium);
                }
                NotifyPropertyChanged(nameof(RefIndexMedium));
            }
        }

        /// <summary>
        /// Mirrors RefIndexMedium: the Z scale depends on both indices, so either setter refreshes
        /// it.
        /// </summary>
        public double RefIndexCells
        {
            get => mRefIndexCells;
            set
            {
                mRefIndexCells = value;
                if (mHolographicChannel != null)
                {
                    FrameScene.ZscaleUmPerPixelValue = mHolographicChannel.GetZScaleUmPerPixelValue(RefIndexCells, RefIndexMedium);
                }
                NotifyPropertyChanged(nameof(RefIndexCells));
            }
        }

        public VMUserCalculationSettings CalculationSettings { get; private set; }

        public double SoftwareFocusLowLimit => mSoftwareFocusLowLimit;

        public double SoftwareFocusHighLimit => mSoftwareFocusHighLimit;

        public bool IsCalculating
        {
            get => mIsCalculating;
            private set => SetProperty(ref mIsCalculating, value);
        }

        /// <summary>
        /// Each getter call builds a new RelayCommand. This one saves the scene's current palette
        /// and color range to the working channel only, with no confirmation.
        /// </summary>
        public ICommand ColoringApplyCommand
        {
            get => new RelayCommand((p) =>
            {
                if (mHolographicChannel != null)
                {
                    mHolographicChannel.SaveColoring(this.FrameScene.PaletteItems, FrameScene.ColorRangeMax, FrameScene.ColorRangeMin);
                }
            }
            );
        }

        /// <summary>
        /// Targets checked frames that have holographic data. The command stays enabled even when
        /// no checked frame qualifies; ColoringApplyInteractiveAsync then does nothing for the
        /// empty set.
        /// </summary>
        public ICommand ColoringApplyCheckedCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ColoringApplyInteractiveAsync(Workspace.CheckedFrames.Where(f => f.Model.HasHolographic));
            }
            , (p) =>
            {
                return Workspace.HasCheckedFrames;
            }
            );
        }

        public ICommand ColoringApplyAllCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ColoringApplyInteractiveAsync(Workspace.Frames.Where(f => f.Model.HasHolographic));
            }
            , (p) =>
            {
                return Workspace.HasFrames;
            }
            );
        }

        /// <summary>
        /// Passes the selected frame without a HasHolographic filter, whereas the Checked and All
        /// variants filter first.
        /// </summary>
        public ICommand CalibrationApplyCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.CalibrationApplyInteractiveAsync(Workspace.SelectedFrame.InList());
            }
            , (p) =>
            {
                return Workspace.SelectedFrame != null;
            }
            );
        }

        public ICommand CalibrationApplyCheckedCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.CalibrationApplyInteractiveAsync(Workspace.CheckedFrames.Where(f => f.Model.HasHolographic));
            }
            , (p) =>
            {
                return Workspace.HasCheckedFrames;
            }
            );
        }

        public ICommand CalibrationApplyAllCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.CalibrationApplyInteractiveAsync(Workspace.Frames.Where(f => f.Model.HasHolographic));
            }
            , (p) =>
            {
                return Workspace.HasFrames;
            }
            );
        }

        /// <summary>
        /// Passes the frame unfiltered; ReconstructApplyInteractiveAsync drops frames without
        /// holographic data itself.
        /// </summary>
        public ICommand ReconstructApplyCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ReconstructApplyInteractiveAsync(Workspace.SelectedFrame.InList());
            }
            , (p) =>
            {
                return Workspace.SelectedFrame != null;
            }
            );
        }

        public ICommand ReconstructApplyCheckedCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ReconstructApplyInteractiveAsync(Workspace.CheckedFrames);
            }
            , (p) =>
            {
                return Workspace.HasCheckedFrames;
            }
            );
        }

        public ICommand ReconstructApplyAllCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ReconstructApplyInteractiveAsync(Workspace.Frames);
            }
            , (p) =>
            {
                return Workspace.HasFrames;
            }
            );
        }

        public ICommand ReconstructUpdateCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ReconstructUpdateAsync(recalibrate: false);
            }
            );
        }

        public ICommand ReconstructRecalibrateCommand
        {
            get => new RelayCommand(async (p) =>
            {
                await this.ReconstructUpdateAsync(recalibrate: true);
            }
            );
        }

        /// <summary>
        /// Trains from a chosen features CSV and writes the model next to it. For example, picking
        /// features.csv writes features_model.csv in the same folder.
        /// </summary>
        public ICommand TrainModelCommand
        {
            get => new RelayCommand((p) =>
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.AddExtension = true;
                ofd.FilterIndex = 1;
                ofd.Filter = "Image quality features (*.csv)|*.csv";
                ofd.ValidateNames = true;

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    string fileName = ofd.FileName;

                    FileInfo fi = new FileInfo(fileName);
                    string modelsFileName = Path.Combine(fi.DirectoryName, Path.GetFileNameWithoutExtension(fi.Name) + "_model.csv");
                    MachineLearningUtils.TrainFromCSV(fileName, modelsFileName, ImageQualityHandler.NbrTrainingImages, ImageQualityHandler.NbrTrainingFeatures + 1);
                }
            }
            );
        }

        /// <summary>
        /// Exports the selected frames; QualityExport narrows them to holographic frames and sorts
        /// again by creation time, then group.
        /// </summary>
        public ICommand ExportQualityCommand
        {
            get => new RelayCommand((p) =>
            {
                QualityExport(Workspace.SelectedFrames.OrderBy(f => f.CreateDateTime));
            }
            );
        }

        #endregion Properties

        #region Interface

        /// <summary>
        /// Frame selections are ignored while the view is inactive. Activation therefore catches up
        /// by showing the workspace's current selection, or nothing.
        /// </summary>
        protected override void OnViewActivation()
        {
            ViewedFrame = (Workspace != null) && (Workspace.SelectedFrame != null) ? Workspace.SelectedFrame.Model : null;
        }

        /// <summary>
        /// Stops auto scroll so the timer does not keep changing the selection while another view
        /// is shown.
        /// </summary>
        protected override void OnViewDeActivation()
        {
            AutoScroll = false;
        }

        protected override void OnWorkspaceFrameSelected(VMFrame frame)
        {
            if (IsViewActive)
            {
                ViewedFrame = frame != null ? frame.Model : null;
            }
        }

        #endregion Interface

        #region Scene

        /// <summary>
        /// Rebuilds the scene for mFrame with rendering suppressed, so clearing and refilling the
        /// list reach the renderer as one change. Old scene images are disposed before the list is
        /// cleared, since after Clear this method holds no reference to them.
        /// </summary>
        private void LoadDataFromFrame()
        {
            FrameScene.SuppressRender = true;

            foreach (VMFrameSceneImage image in FrameScene.Images)
            {
                image.Dispose();
            }
            FrameScene.Images.Clear();

            if (mFrame != null)
            {
                // Only the first holographic channel becomes the working channel. A frame without
                // one resets it to null.
                mHolographicChannel = mFrame.Channels.FirstOrDefault(c => c is HolographicChannel) as HolographicChannel;
                if (mHolographicChannel != null)
                {
                    // Medium is set before cells, so the Z scale computed in the RefIndexCells
                    // setter uses both new values. The first computation, in the medium setter,
                    // briefly mixes the new medium with the old cells index.
                    RefIndexMedium = mHolographicChannel.RefIndexMedium;
                    RefIndexCells = mHolographicChannel.RefIndexObject;
                    if (mHolographicChannel is HolographicSingleChannel holographic)
                    {
                        // The channel's settings are read from the database and turned into
                        // reconstructor settings before the focus limits are requested. This order
                        // ensures the limits come from this channel's settings.
                        this.CalculationSettings.Settings = this.GetUserCalculationSettingsFromChannel(holographic);
                        this.mReconstructor.Settings = this.GetHolographicReconstructSettings(holographic, this.CalculationSettings.Settings);

                        (double SoftLimitLow, double SoftLimitHigh) = this.mReconstructor.GetFocalDistanceUmLimits(App.IsDeveloperMode);
                        this.mSoftwareFocusLowLimit = SoftLimitLow;
                        this.mSoftwareFocusHighLimit = SoftLimitHigh;
                        NotifyPropertyChanged(nameof(SoftwareFocusLowLimit));
                        NotifyPropertyChanged(nameof(SoftwareFocusHighLimit));
                    }
                }
                // Every channel with an image gets a scene image, in channel order, and channels
                // whose GetChannelImage returns null are skipped. Holographic ones are also marked
                // as height data and bound to the scene's histogram, coloring and Z scale.
                foreach (FrameChannel channel in mFrame.Channels)
                {
                    ChannelImage channelImage = channel.GetChannelImage();

                    if (channelImage != null)
                    {
                        VMFrameSceneImage sceneImage = new VMFrameSceneImage(channelImage);
                        FrameScene.Images.Add(sceneImage);

                        if (channel is HolographicChannel)
                        {
                            sceneImage.HasHeight = true;
                            FrameScene.UseHistogram(sceneImage);
                            FrameScene.UseColoring(sceneImage);
                            FrameScene.UseZscale(sceneImage);
                        }
                    }
                }

                // With a frame, 3D, rotation and info are always offered. Ruler, color bar,
                // lighting, shiny surface and measurement are offered only when a holographic
                // channel exists.
                FrameScene.Enable3DAvailable = true;
                FrameScene.RotateAvailable = true;
                FrameScene.ShowRulerAvailable = mHolographicChannel != null;
                FrameScene.ShowColorBarAvailable = mHolographicChannel != null;
                FrameScene.ShowInfoAvailable = true;
                FrameScene.LightningAvailable = mHolographicChannel != null;
                FrameScene.ShinySurfaceAvailable = mHolographicChannel != null;
                FrameScene.MeasureModeAvailable = mHolographicChannel != null;
            }
            else
            {
                // With no frame, the working channel is cleared and no scene tools are offered.
                mHolographicChannel = null;
                FrameScene.Enable3DAvailable = false;
                FrameScene.RotateAvailable = false;
                FrameScene.ShowRulerAvailable = false;
                FrameScene.ShowColorBarAvailable = false;
                FrameScene.ShowInfoAvailable = false;
                FrameScene.LightningAvailable = false;
                FrameScene.ShinySurfaceAvailable = false;
                FrameScene.MeasureModeAvailable = false;
            }

            // Info text and the Has* flags are refreshed only after the image list is final,
            // because each is derived from it.
            UpdateInfoText();

            NotifyPropertyChanged(nameof(HasImages));
            NotifyPropertyChanged(nameof(HasColoring));
            NotifyPropertyChanged(nameof(HasCalibration));
            NotifyPropertyChanged(nameof(HasCalculation));

            FrameScene.SuppressRender = false;
        }

        /// <summary>
        /// Only reconstruction and coloring changes reload the scene; any other change kind leaves
        /// it as is.
        /// </summary>
        private void HandleFrameChanged(ModelFrame.FrameChange change)
        {
            if ((change == ModelFrame.FrameChange.Reconstruction) || (change == ModelFrame.FrameChange.Coloring))
            {
                LoadDataFromFrame();
            }
        }

        /// <summary>
        /// Builds the overlay lines: project name, group name, frame number and date, then one size
        /// line per scene image, with blank lines as separators. With no frame the list is empty.
        /// </summary>
        private void UpdateInfoText()
        {
            List<string> lines = new List<string>();

            if (mFrame != null)
            {
                lines.Add(mFrame.Group.Project.Name);
                lines.Add(mFrame.Group.Name);
                lines.Add("");
                lines.Add("No.[:]" + mFrame.Number.ToString());
                lines.Add("Date[:]" + mFrame.CreateDateTime.ToString());
                lines.Add("");

                if (!FrameScene.Images.Any())
                {
                    lines.Add("No images");
                }

                foreach (VMFrameSceneImage image in FrameScene.Images)
                {
                    string sizeString = image.ChannelImage.Width.ToString() + "x" + image.ChannelImage.Height.ToString() + " pxl";

                    // Size is shown in micrometres when the image has a positive XY scale. For
                    // example, 1024 x 768 pixels at 0.5 µm per pixel gives "512x384 µm"; otherwise
                    // the line reads "1024x768 pxl".
                    if (image.XYscaleUmPerPixel > 0)
                    {
                        sizeString = (image.ChannelImage.Width * image.XYscaleUmPerPixel).ToString("#") + "x" + (image.ChannelImage.Height * image.XYscaleUmPerPixel).ToString("#") + " µm";
                    }

                    lines.Add("Size[:]" + sizeString);
                    lines.Add("");
                }
            }

            FrameScene.InfoText = lines;
        }

        /// <summary>
        /// Recomputes only the viewed single-channel hologram; any other channel kind makes it a
        /// no-op. Any failure, including one while applying the result to the scene, is reported in
        /// a message box rather than propagated, and IsCalculating is reset in finally.
        /// </summary>
        private async Task ReconstructUpdateAsync(bool recalibrate = false)
        {
            try
            {
                if (this.mHolographicChannel is HolographicSingleChannel singleChannel)
                {
                    this.IsCalculating = true;
                    HolographicFrameResult result = await this.RecalculateAsync(singleChannel, recalibrate);
                    this.UpdateCurrentImageAfterRecalculation(result, recalibrate);
                }
            }
            catch (Exception e)
            {
                mUIServices.MessageBoxes.Show("Error", "A problem was encountered during recalculation.", e.Message, MessageIcon.Error);
            }
            finally
            {
                this.IsCalculating = false;
            }
        }

        /// <summary>
        /// Recomputes and saves each holographic frame with the current calculation settings inside
        /// a cancellable job. Frames from experiment data trigger a warning whose default answer is
        /// Cancel; otherwise the user sees a plain question defaulting to OK.
        /// </summary>
        private async Task ReconstructApplyInteractiveAsync(IEnumerable<VMFrame> frames)
        {
            // ToList fixes the set once, so the count shown in the prompt matches the frames
            // processed.
            var holographicFrames = frames.Where(f => f.Model.HasHolographic).ToList();
            if (!holographicFrames.Any())
            {
                return;
            }

            if (holographicFrames.Any(f => f.Group.Project.IsExperimentData))
            {
                MessageResult answer = mUIServices.MessageBoxes.Show(
                    "Warning", 
                    "This will re-calculate and save " + holographicFrames.Count.ToString() + " image(s) using current settings. " + (holographicFrames.Count > 1 ? "It may take a while. " : "") + Environment.NewLine + Environment.NewLine +
                    "NOTE: If you have any existing guided assay results for the experiment you should delete and re-create them as the underlying data changes." + Environment.NewLine + Environment.NewLine + "OK to proceed?",
                    null, 
                    MessageIcon.Warning, 
                    MessageOptions.OkCancel, 
                    MessageResult.Cancel);
                if (answer != MessageResult.Ok)
                {
                    return;
                }
            }
            else
            {
                MessageResult answer = mUIServices.MessageBoxes.Show(
                    "Apply", 
                    "This will re-calculate and save " + holographicFrames.Count.ToString() + " image(s) using current settings. " + (holographicFrames.Count > 1 ? "It may take a while. " : "") + "OK to proceed?",
                    null, 
                    MessageIcon.Question, 
                    MessageOptions.OkCancel, 
                    MessageResult.Ok);
                if (answer != MessageResult.Ok)
                {
                    return;
                }
            }

            // The task starts before the job dialog is shown, so work begins at once. Cancellation
            // ends the job silently, while any other exception is shown with its full text.
            Job job = new Job("Calculating", cancellable: true);
            job.Operation = "Calculating frames...";
            try
            {
                job.Task = calculateAsync();
                mUIServices.JobDialogs.DialogFor(job).Show();
                await job.Task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                mUIServices.MessageBoxes.Show("Error", "An error was encountered during calculation.", e.ToString(), MessageIcon.Error);
            }

            // A local function so it can use job and holographicFrames. Cancellation is checked
            // only before each frame, so a frame already being computed still finishes and is
            // saved, and earlier frames stay saved.
            async Task calculateAsync()
            {
                var progressGen = new ProgressGenerator(job.ProgressReport);
                progressGen.PrepareTicks(holographicFrames.Count, 100);
                foreach (var frame in holographicFrames)
                {
                    job.Cancellation.ThrowIfCancellationRequested();

                    // The progress tick happens for every frame, including ones skipped because
                    // they are not single-channel or because their hologram cannot be loaded.
                    progressGen.Tick();
                    if (frame.Model.Holographic is HolographicSingleChannel holographicChannel)
                    {
                        // Every frame uses this view's CalculationSettings, while RecalculateAsync
                        // takes the optics and calibration base from each frame's own database
                        // record.
                        HolographicFrameResult result = await RecalculateAsync(holographicChannel, recalibrate: false);
						if(result != null)
						{
							frame.Model.SaveUpdatedReconstruction(result);
						}
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the stored hologram is missing or its bitmap is invalid. Otherwise it
        /// converts the bitmap to unmanaged image data, writes this channel's settings into the
        /// shared reconstructor, optionally recalibrates, then calculates. Both heavy steps run on
        /// the thread pool.
        /// </summary>
        private async Task<HolographicFrameResult> RecalculateAsync(HolographicSingleChannel channel, bool recalibrate)
        {
            ImageDBStoredImageObject storedHologram = channel.Frame.Database.LoadImageObject(ImageDB.ImageObjectClass.Hologram, channel.HologramID);
            if ((storedHologram == null) || (storedHologram.Image == null) || !storedHologram.Image.ValidManagedBitmap)
                return null;

            // The awaits sit inside the using block, so the unmanaged hologram is disposed only
            // after calibration and calculation have finished.
            using (ImageData hologram = ImageData.FromBitmapToUnmanaged(storedHologram.Image.Bitmap))
            {
                // Settings are set before Calibrate and Calculate because the reconstructor is
                // shared and may still hold another frame's settings from a batch.
                this.mReconstructor.Settings = this.GetHolographicReconstructSettings(channel, this.CalculationSettings.Settings);

                if (recalibrate)
                    await Task.Run(() => { this.mReconstructor.Calibrate(hologram); });

                HolographicFrameRequest request = this.GetHolographicFrameRequest(this.CalculationSettings.Settings);

                HolographicFrameResult result = await Task.Run(() => { return this.mReconstructor.Calculate(hologram, request); });

                return result;
            }
        }

        /// <summary>
        /// Puts a fresh result into the scene without reloading the frame. An existing holographic
        /// scene image has its image replaced in place and keeps the user's current coloring. A
        /// frame that had no such image gets a new scene image built from the channel's stored
        /// coloring. Settings are then refreshed from the result, for example the focal distance
        /// found by autofocus.
        /// </summary>
        private void UpdateCurrentImageAfterRecalculation(HolographicFrameResult result, bool recalibrated)
        {
            if (mHolographicChannel == null)
                return;

            this.FrameScene.SuppressRender = true;

            ImmediateImage resultImage = new ImmediateImage(result.ImageData, result.Histogram, result.ImageMinValue, result.ImageMaxValue);
            resultImage.SourceChannel = mHolographicChannel;
            resultImage.Histogram = result.Histogram;
            resultImage.MinValue = result.ImageMinValue;
            resultImage.MaxValue = result.ImageMaxValue;
            resultImage.XYscaleUmPerPixel = result.XYscaleUmPerPixel;
            VMFrameSceneImage currentImage = this.FrameScene.Images.FirstOrDefault(i => i.ChannelImage.SourceChannel == mHolographicChannel);

            if (currentImage != null)
            {
                resultImage.ColorRangeMin = this.FrameScene.ColorRangeMin;
                resultImage.ColorRangeMax = this.FrameScene.ColorRangeMax;
                resultImage.PaletteItems = this.FrameScene.PaletteItems;
                resultImage.ZscaleUmPerPixelValue = this.FrameScene.ZscaleUmPerPixelValue;
                // Height scaling applies only to the normal holographic output; any other channel
                // or option is shown flat with a Z scale of 0.
                if ((result.SourceRequest.Channel == Channels.Holographic) && (result.SourceRequest.ChannelOption == ChannelOptions.Normal))
                {
                    resultImage.ZscaleUmPerPixelValue = this.mHolographicChannel.GetZScaleUmPerPixelValue(this.RefIndexCells, this.RefIndexMedium);
                }
                else
                {
                    resultImage.ZscaleUmPerPixelValue = 0;
                }

                currentImage.ChannelImage = resultImage;
            }
            else
            {
                this.mHolographicChannel.GetColorBounds(out float paletteMin, out float paletteMax);
                // When the stored bounds are equal, the result's own value range is used. For
                // example, bounds 0 and 0 with image values -1.5 to 4.2 give ColorRangeMin -1.5
                // and ColorRangeMax 4.2.
                if (paletteMax == paletteMin)
                {
                    paletteMax = resultImage.MinValue;
                    paletteMin = resultImage.MaxValue;
                }
                resultImage.ColorRangeMin = paletteMax;
                resultImage.ColorRangeMax = paletteMin;
                resultImage.PaletteItems = this.mHolographicChannel.GetColorPaletteItems();
                resultImage.ZscaleUmPerPixelValue = this.mHolographicChannel.GetZScaleUmPerPixelValue(this.RefIndexCells, this.RefIndexMedium);

                var sceneImage = new VMFrameSceneImage(resultImage) { HasHeight = true };
                this.FrameScene.Images.Add(sceneImage);
                this.FrameScene.UseHistogram(sceneImage);
                this.FrameScene.UseColoring(sceneImage);
                this.FrameScene.UseZscale(sceneImage);

                // Only this branch changes the image list, so only it refreshes HasImages and
                // HasColoring.
                NotifyPropertyChanged(nameof(HasImages));
                NotifyPropertyChanged(nameof(HasColoring));
            }

            this.UpdateInfoText();
            this.FrameScene.SuppressRender = false;

            // Settings are replaced from the result after rendering is re-enabled. The focus
            // limits are read again only after a recalibration.
            this.CalculationSettings.Settings = this.GetUserSettingsFromReconstructResult(result);
            if (recalibrated)
            {
                (double SoftLimitLow, double SoftLimitHigh) = this.mReconstructor.GetFocalDistanceUmLimits(App.IsDeveloperMode);
                this.mSoftwareFocusLowLimit = SoftLimitLow;
                this.mSoftwareFocusHighLimit = SoftLimitHigh;
                NotifyPropertyChanged(nameof(SoftwareFocusLowLimit));
                NotifyPropertyChanged(nameof(SoftwareFocusHighLimit));
            }
        }

        /// <summary>
        /// Copies the palette list and the color range before the job starts, so every frame gets
        /// the same values even if the scene is edited meanwhile. Nothing happens for an empty set
        /// or when the user cancels.
        /// </summary>
        private async Task ColoringApplyInteractiveAsync(IEnumerable<VMFrame> frames)
        {
            if (frames.Any())
            {
                MessageResult answer = mUIServices.MessageBoxes.Show("Apply", "Apply current color settings to " + frames.Count().ToString() + " frame(s)?", null, MessageIcon.Question, MessageOptions.OkCancel, MessageResult.Ok);
                if (answer == MessageResult.Ok)
                {
                    var paletteItems = new List<PaletteItem>(FrameScene.PaletteItems);
                    float min = FrameScene.ColorRangeMin;
                    float max = FrameScene.ColorRangeMax;

                    await FramesJobInteractiveAsync(frames.Select(f => f.Model), "Apply", "Applying coloring...", 500, (f) =>
                    {
                        f.Holographic.SaveColoring(paletteItems, max, min);
                    });
                }
            }
        }

        /// <summary>
        /// Experiment data always triggers a warning defaulting to Cancel. Otherwise only a set of
        /// more than one frame asks for confirmation, so a single frame is applied directly. The
        /// indices are captured before the job so later edits do not affect it.
        /// </summary>
        private async Task CalibrationApplyInteractiveAsync(IEnumerable<VMFrame> frames)
        {
            if (frames.Any())
            {
                if (frames.Any(f => f.Group.Project.IsExperimentData))
                {
                    MessageResult answer = mUIServices.MessageBoxes.Show(
                        "Warning",
                        "This will apply the calibration to " + frames.Count().ToString() + " image(s). " + Environment.NewLine + Environment.NewLine +
                        "NOTE: If you have any existing guided assay results for the experiment you should delete and re-create them as the underlying data changes." + Environment.NewLine + Environment.NewLine + "OK to proceed?",
                        null, 
                        MessageIcon.Warning, 
                        MessageOptions.OkCancel, 
                        MessageResult.Cancel);
                    if (answer != MessageResult.Ok)
                    {
                        return;
                    }
                }
                else if (frames.Count() > 1)
                {
                    MessageResult answer = mUIServices.MessageBoxes.Show("Apply", "This will apply the calibration to " + frames.Count().ToString() + " image(s). OK to proceed?", null, MessageIcon.Question, MessageOptions.OkCancel, MessageResult.Ok);
                    if (answer != MessageResult.Ok)
                    {
                        return;
                    }
                }
                
                double cellRefIndex = RefIndexCells;
                double mediumIndex = RefIndexMedium;

                await FramesJobInteractiveAsync(frames.Select(f => f.Model), "Apply", "Applying calibration settings...", 500, (f) =>
                {
                    f.Holographic.SaveRefIndexes(cellRefIndex, mediumIndex);
                });
            }
        }

        /// <summary>
        /// Asks for a CSV path and requires classes.csv in the same folder. It then runs the export
        /// on the thread pool under a non-cancellable job with IsBusy set. The success flag is
        /// written by the worker and read only after the task has been awaited.
        /// </summary>
        private async void QualityExport(IEnumerable<VMFrame> frames)
        {
            var holographicFrames = frames.Where(x => x.Model.HasHolographic).OrderBy(x => x.CreateDateTime).ThenBy(x => x.Group);
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.AddExtension = true;
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.Filter = "Image quality features (*.csv)|*.csv";

            string fileName = "qualityfeatures.csv";

            // Replaces any character not allowed in file names with an underscore before offering
            // the default name.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            saveFileDialog.FileName = fileName;

            saveFileDialog.ValidateNames = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                const String classesFileName = "classes.csv";
                FileInfo fileInfo = new FileInfo(saveFileDialog.FileName);
                // Stops with a message when classes.csv is absent from the chosen output folder;
                // the export then never starts.
                if (!File.Exists(fileInfo.Directory.ToString() + "\\" + classesFileName))
                {
                    mUIServices.MessageBoxes.Show("Missing file", "The file classes.csv is missing on this location. Please move it here in order to load classification data correctly.");
                    return;
                }

                ImageQualityExporter exporter = new ImageQualityExporter(holographicFrames);

                var job = new Job("Exporting", cancellable: false);
                job.Operation = "Exporting...";
                try
                {
                    this.IsBusy = true;
                    bool exportSuccessful = true;
                    job.Task = Task.Run(() =>
                    {
                        exportSuccessful = exporter.ExportDataToCSV(saveFileDialog.FileName, fileInfo.Directory.ToString(), job.Cancellation, job.ProgressReport);
                    });

                    mUIServices.JobDialogs.DialogFor(job).Show();
                    await job.Task;

                    if (exportSuccessful)
                    {
                        mUIServices.MessageBoxes.Show("Export", "Export completed");
                    }
                    else
                    {
                        mUIServices.MessageBoxes.Show("Export", "There was an error during export");
                    }
                }
                catch (Exception)
                {
                    mUIServices.MessageBoxes.Show("Export", "There was an error during export");
                }
                finally
                {
                    this.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Starts from fixed defaults and overrides each value found in the hologram record and its
        /// reconstruction objects. With no hologram record the defaults stand unchanged, including
        /// a null background choice and autofocus on.
        /// </summary>
        private UserCalculationSettings GetUserCalculationSettingsFromChannel(HolographicSingleChannel channel)
        {
            Int32 hologramID = channel.HologramID;
            UserCalculationSettings settings = new UserCalculationSettings()
            {
                reconstructionAutoFocus = true,
                hologramImageMaxSizeFocalDistance = 1100,
                hologramImageMinSizeFocalDistance = 3500,
                hologramRelativeCenterX = 0,
                hologramRelativeCenterY = 0,
                useBackgroundHologram = null,
                channelOption = ChannelOptions.Normal,
                channel = Channels.Holographic
            };

            PIHologram dbHologram = channel.Frame.Database.GetDBHologram(hologramID);
            if (dbHologram != null)
            {
                settings.hologramRelativeCenterX = dbHologram.RelativeImagePlacementCenterX ?? 0;
                settings.hologramRelativeCenterY = dbHologram.RelativeImagePlacementCenterY ?? 0;
                if (dbHologram.ImageMinSizeFocalDistance.HasValue)
                {
                    settings.hologramImageMinSizeFocalDistance = dbHologram.ImageMinSizeFocalDistance.Value;
                }
                else
                {
                    // The minimum-size focal distance falls back to the reconstruction focal
                    // length, then to 3750. The maximum keeps 1100 when the record has none.
                    settings.hologramImageMinSizeFocalDistance = dbHologram.ReconstructionFocalLength ?? 3750;
                }

                if (dbHologram.ImageMaxSizeFocalDistance.HasValue)
                {
                    settings.hologramImageMaxSizeFocalDistance = dbHologram.ImageMaxSizeFocalDistance.Value;
                }

                // Background compensation is turned on only for a non-zero background hologram ID.
                // Otherwise it stays null, which GetHolographicFrameRequest treats as off.
                if ((dbHologram.NoObjectHologramID ?? 0) != 0)
                {
                    settings.useBackgroundHologram = true;
                }

                channel.Frame.Database.GetReconstructDBObjects(hologramID, out PIReconstruct dbReconstruct, out PIPhaseMatrix dbPhaseMatrix, false);
                if (dbReconstruct != null)
                {
                    // A missing AutoFocus value counts as 1, so autofocus stays on unless the
                    // record holds another number; a stored 0 gives false.
                    settings.reconstructionAutoFocus = (dbReconstruct.AutoFocus ?? (short)1) == 1;
                }
                if (dbPhaseMatrix != null)
                {
                    // The focal distance is set only from the phase matrix; without one it keeps
                    // the type's default value.
                    if (dbPhaseMatrix.FocalDistance.HasValue)
                    {
                        settings.reconstructionFocalDistance = dbPhaseMatrix.FocalDistance.Value;
                    }
                }
            }

            return settings;
        }
        /// <summary>
        /// Builds reconstructor settings from the defaults for the hologram's recorded microscope
        /// type. Optics are then overridden from the database record and calibration values from
        /// the user settings. Without a hologram record it returns the Universal defaults and
        /// ignores the user settings.
        /// </summary>
        private HolographicReconstructSettings GetHolographicReconstructSettings(HolographicSingleChannel channel, UserCalculationSettings userSettings)
        {
            PIHologram dbHologram = channel.Frame.Database.GetDBHologram(channel.HologramID);
            if (dbHologram != null)
            {
                HolographicReconstructSettings settings = HolographicReconstructor.GetDefaultSettings((ProductCodes)(Int32)dbHologram.MicroscopeType.Value);

                settings.CameraPixelSize = dbHologram.CameraPixelSize ?? 0.0;
                // Divides by 1000, so a stored 635 becomes 0.635. Missing values give 0, a lens of
                // 20 and -1 µm per pixel.
                settings.LaserWavelengthUm = (dbHologram.LaserWaveLength ?? 0) / 1000.0;
                settings.LensMagnification = dbHologram.Lens ?? 20;
                settings.HologramUmPerPixel = dbHologram.UmPerPixel ?? -1.0;
                // Reconstruction is always ring based at 1024 by 1024 with a 0.9 relative cut,
                // whatever the record holds.
                settings.ReconstructionType = ReconstructionType.RingBased;
                settings.ReconstructionWidth = 1024;
                settings.ReconstructionHeight = 1024;
                settings.ReconstructionRelativeCutSize = 0.9;

                settings.Calibration.HologramImageMinSizeFocalDistance = userSettings.hologramImageMinSizeFocalDistance;
                settings.Calibration.HologramImageMaxSizeFocalDistance = userSettings.hologramImageMaxSizeFocalDistance;
                settings.Calibration.ImageCutCenterX = (float)userSettings.hologramRelativeCenterX;
                settings.Calibration.ImageCutCenterY = (float)userSettings.hologramRelativeCenterY;
                settings.Calibration.Quadrant = dbHologram.Quadrant ?? 1;
                settings.BackgroundHologramPath = null;
                // A zero camera pixel size is read from the data-sets database under three
                // conditions: that connection exists, the hologram has no exposure time, and an
                // Experiments.db file is present in the database's base directory.
                if (settings.CameraPixelSize == 0 && channel.Frame.Database.DataSetsDBConnection != null && dbHologram.ExposureTimeMs == null)
                {
                    if (File.Exists(channel.Frame.Database.BaseDirectory + @"\Experiments.db"))
                    {
                        settings.CameraPixelSize = channel.Frame.Database.DataSetsDBConnection.GetCameraPixelSizeUm();
                    }
                }
                
                // When a background hologram ID is recorded, its first stored file path becomes
                // the background path, or null if no path is stored.
                if (dbHologram.NoObjectHologramID.HasValue)
                {
                    settings.BackgroundHologramPath = channel.Frame.Database.GetImageObjectFilePaths(ImageDB.ImageObjectClass.Hologram, dbHologram.NoObjectHologramID.Value).FirstOrDefault();
                }

                return settings;
            }
            return HolographicReconstructor.GetDefaultSettings(ProductCodes.Universal);
        }

        /// <summary>
        /// Maps user settings onto a single request. A null background choice becomes false, log
        /// scale is off, and the source hologram is not kept in the result.
        /// </summary>
        private HolographicFrameRequest GetHolographicFrameRequest(UserCalculationSettings userSettings)
        {
            return new HolographicFrameRequest()
            {
                Channel = userSettings.channel,
                ChannelOption = userSettings.channelOption,
                UseLogScale = false,
                UseAutoFocus = userSettings.reconstructionAutoFocus,
                FocalDistanceUm = userSettings.reconstructionFocalDistance,
                UseBackgroundCompensation = userSettings.useBackgroundHologram ?? false,
                KeepSourceHologram = false
            };
        }

        /// <summary>
        /// Reverses GetHolographicFrameRequest and adds the calibration values the reconstructor
        /// actually used, so the settings shown match the displayed image. The focal distance is
        /// the autofocus result, not the requested value.
        /// </summary>
        private UserCalculationSettings GetUserSettingsFromReconstructResult(HolographicFrameResult result)
        {
            UserCalculationSettings s;

            s.channel = result.SourceRequest.Channel;
            s.channelOption = result.SourceRequest.ChannelOption;
            s.hologramImageMaxSizeFocalDistance = result.SourceSettings.Calibration.HologramImageMaxSizeFocalDistance;
            s.hologramImageMinSizeFocalDistance = result.SourceSettings.Calibration.HologramImageMinSizeFocalDistance;
            s.hologramRelativeCenterX = result.SourceSettings.Calibration.ImageCutCenterX;
            s.hologramRelativeCenterY = result.SourceSettings.Calibration.ImageCutCenterY;
            s.reconstructionAutoFocus = result.SourceRequest.UseAutoFocus;
            s.reconstructionFocalDistance = result.AFFocalDistanceUm;
            // Background becomes tri-state: true when compensation was used, false when a
            // background hologram path was available but unused, and null when none was available.
            if (result.SourceRequest.UseBackgroundCompensation)
            {
                s.useBackgroundHologram = true;
            }
            else if (result.SourceSettings.BackgroundHologramPath != null)
            {
                s.useBackgroundHologram = false;
            }
            else
            {
                s.useBackgroundHologram = null;
            }
            return s;
        }

        #endregion Scene
    }
}
