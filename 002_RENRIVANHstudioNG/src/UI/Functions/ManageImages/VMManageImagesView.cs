/*
 * Drives the image-management page: HandleModelUpdated builds a fresh VMExperimentContentViewer
 * for an analysis and experiment, and HasChanged follows that viewer's HasParametersChanged
 * notifications. Apply asks for confirmation when CheckSynchStatus reports that a recalculation is
 * needed, then Save runs a background job that stores the viewer's changes and updates the
 * analysis datasets, raising ChangesSaved on success. Undo resets the viewer, and closing the view
 * asks before discarding unsaved changes. HandleModelUpdated must run before the apply command,
 * which uses ContentViewer without a null check.
 */
using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace RENRIVAN.HstudioNG.UI.Functions.ManageImages
{
    public class VMManageImagesView : VMViewPage, IDisposable
    {
        private AnalysisBase mAnalysis;
        private IUIServices mUIServices;

        private VMExperimentContentViewer mContentTree;
        private bool mIsSaving;
        private bool mHasChanged;
        private bool mIsPreview;

        public VMExperimentContentViewer ContentViewer
        {
            get => mContentTree;
            set => SetProperty(ref mContentTree, value);
        }

        public bool IsSaving
        {
            get => mIsSaving;
            set => SetProperty(ref mIsSaving, value);
        }

        public bool HasChanged
        {
            get => mHasChanged;
            set => SetProperty(ref mHasChanged, value);
        }

        public bool IsPreview
        {
            get => mIsPreview;
            set => SetProperty(ref mIsPreview, value);
        }

        /// <summary>
        /// A new command is built on each read. A No answer leaves everything unchanged; otherwise
        /// IsSaving stays true for the whole save.
        /// </summary>
        public ICommand ApplyChangesCommand {
            get {
                return new RelayCommand(async p =>
                {
                    bool proceed = true;
                    if (ContentViewer.CheckSynchStatus())
                    {
                        if (mUIServices.MessageBoxes.Show("Save changes", "This change will result in a re-calculation of data that can take a while. Are you sure that you want to proceed?",
                                                                null,
                                                                MessageIcon.Warning, MessageOptions.YesNo) == MessageResult.No)
                        {
                            proceed = false;
                        }
                        else
                        {
                            Console.WriteLine("VMManageImagesView: Recalculation needed after save");
                        }
                    }
                    
                    if (proceed)
                    {
                        IsSaving = true;
                        // Save catches its own errors, so the flags below are reset even when
                        // saving fails.
                        await Save();                        
                        IsSaving = false;
                        HasChanged = false;
                        Console.WriteLine("VMManageImagesView: Changes saved");
                    }

                }, null, "Apply changes", RENRIVAN.UIBase.Metro.Icons.Icon(PackIconMaterialKind.CheckCircleOutline), "Apply changes to image dataset");
            }
        }

        public ICommand UndoCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    bool proceed = true;
                    // A No answer keeps all pending changes.
                    if (mUIServices.MessageBoxes.Show("Discard changes", "This will discard all changes since last apply or save. Are you sure that you want to proceed?", null,
                                                                                      MessageIcon.Warning, MessageOptions.YesNo) == MessageResult.No)
                    {
                        proceed = false;
                    }

                    if (proceed)
                    {
                        Reset();
                        IsSaving      = false;
                        HasChanged = false;
                    }

                }, null, "Discard changes", RENRIVAN.UIBase.Metro.Icons.Icon(PackIconMaterialKind.CheckCircleOutline), "Discard changes to image dataset");
            }
        }

        public event Action ChangesSaved;

        public VMManageImagesView(IUIServices uiServices)
        {
            mUIServices = uiServices;

            // Stops playback whenever the page is deactivated, if a viewer exists.
            Page.Deactivated += () =>
            {
                if (!(ContentViewer is null))
                {
                    ContentViewer.PlayIsChecked = false;
                }
            };
        }

        /// <summary>
        /// Replaces any previous viewer and clears the saving and changed flags for the new model.
        /// </summary>
        public void HandleModelUpdated(AnalysisBase analysis, VMExperiment experiment, bool preview)
        {
            mAnalysis     = analysis;
            IsPreview     = preview;
            ContentViewer = new VMExperimentContentViewer(mAnalysis, experiment, mUIServices);
            ContentViewer.IsPreview = IsPreview;
            ContentViewer.PropertyChanged += ContentViewer_ParametersChanged;
            IsSaving      = false;
            HasChanged    = false;
        }

        public void Dispose()
        {
            ContentViewer?.Dispose();
        }

        public void Reset()
        {
            ContentViewer?.ResetChanges();
        }

        /// <summary>
        /// Without pending changes no job runs: only the click flags are cleared and ChangesSaved
        /// is not raised.
        /// </summary>
        public async Task Save()
        {
            if (ContentViewer is null)
            {
                return;
            }

            if (!ContentViewer.HasParametersChanged)
            {
                ContentViewer.IncludeClicked     = false;
                ContentViewer.SensitivityClicked = false;
                return;
            }

            Job job    = new Job("Save changes", cancellable: false) {OperationDelimeter = " - "};
            job.Cancellable = false;
            try
            {
                // The work runs on the thread pool while the job dialog shows progress; awaiting
                // the task rethrows its exceptions here.
                job.Task = Task.Run(() => SaveAndUpdate(job.Cancellation, job.ProgressReport));
                mUIServices.JobDialogs.DialogFor(job).Show();
                await job.Task;

                // Reached only when the job completes without throwing.
                NotifyChangesSaved();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Save failed", "Something unexpected happened and the changes could not be saved.",
                                                              e.ToString(), MessageIcon.Error);
            }
        }

        /// <summary>
        /// Returns true when the user declines to discard unsaved changes, and false when there are
        /// none or the user agrees.
        /// </summary>
        protected override bool OnViewClosingInternal()
        {
            if (ContentViewer?.HasParametersChanged ?? false)
            {
                this.ActivateView();
                if (mUIServices.MessageBoxes.Show("Discard changes",
                                                  "Closing will discard all changes since last apply or save. Are you sure that you want to proceed?",
                                                  null, MessageIcon.Warning, MessageOptions.YesNo) != MessageResult.Yes)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only sets HasChanged; it is cleared by save, undo or a model update.
        /// </summary>
        private void ContentViewer_ParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ContentViewer.HasParametersChanged) &&ContentViewer.HasParametersChanged)
            {
                HasChanged = true;
            }
        }

        /// <summary>
        /// Progress reaches 10 after the viewer's changes are stored, and the dataset update then
        /// reports its own progress toward 100.
        /// </summary>
        private void SaveAndUpdate(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            ProgressGenerator pg = new ProgressGenerator(progress);
            
            cancel.ThrowIfCancellationRequested();
            ContentViewer.SaveChanges();

            pg.Report(10, "Apply changes");
            cancel.ThrowIfCancellationRequested();

            mAnalysis.UpdateDatasets(cancel, pg.ObserveTo(100).NewTokenProgress());

            pg.Report(100, "Apply changes");
        }

        private void NotifyChangesSaved()
        {
            ChangesSaved?.Invoke();
        }
    }

    /// <summary>
    /// Pairs a display name with an apply method type.
    /// </summary>
    public class ApplyMethod
    {
        public string Name { get; set; }
        public ApplyMethodType Type { get; set; }
    }

    /// <summary>
    /// Maps a threshold to a negated, halved sensitivity and back. Integer division truncates
    /// toward zero, so threshold 7 gives -3, and converting -3.0 back gives 6.
    /// </summary>
    [ValueConversion(typeof(int), typeof(int))]
    public class ThresholdToSensitivityConverter : IValueConverter
    {
        private int thresholdScale = 2;

        public ThresholdToSensitivityConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return -(int)(value) / thresholdScale;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The double is truncated to int before scaling, so -3.7 becomes -3 and then 6.
            return -(int) ((double) value) * thresholdScale;
        }
    }
}
