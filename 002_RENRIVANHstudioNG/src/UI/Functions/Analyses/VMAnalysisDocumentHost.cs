/*
 * Hosts one analysis result as a page whose title follows the document name. The first activation
 * loads the result through a job with a progress dialog and then adds the result's view as a child
 * page. Saving runs the same way and sets IsBusy, which disables the save command while it runs. A
 * failure in either is logged and reported in a message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MahApps.Metro.IconPacks;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// Page of one result in the experiment view. The result is loaded when the page is first
    /// shown, and its view becomes the page's child.
    /// </summary>
    public class VMAnalysisDocumentHost : VMViewPage
    {
        private IUIServices mUIServices;

        public VMAnalysisDocument Document { get; }

        public VMAnalysisView View => Document.View;

        bool mIsNew;
        /// <summary>
        /// Set for a result added while the view is open, until it is shown.
        /// </summary>
        public bool IsNew { get => mIsNew; set => SetProperty(ref mIsNew, value); }

        /// <summary>
        /// Stops a second load from starting while activation is still awaiting the first.
        /// </summary>
        bool mIsLoading;
        public bool IsLoading { get => mIsLoading; private set => SetProperty(ref mIsLoading, value); }

        /// <summary>
        /// A new RelayCommand is built each time this is read; it can run only when the page is not
        /// busy and the view has loaded.
        /// </summary>
        public ICommand SaveCommand => new RelayCommand(async p => await SaveInteractiveAsync(), p => !IsBusy && View != null,
            "Save", Icons.Icon(PackIconFontAwesomeKind.SaveRegular), "Save the result");

        public ICommand RenameCommand => Document.RenameCommand;

        public ICommand DeleteCommand => Document.DeleteCommand;

        public VMAnalysisDocumentHost(VMAnalysisDocument document, IUIServices uiServices)
        {
            Document = document;
            mUIServices = uiServices;
            ViewTitle = document.Name;
            // Keeps the page title in step with renames of the document.
            Document.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VMAnalysisDocument.Name))
                {
                    ViewTitle = Document.Name;
                }
            };
            Page.Activated += async () =>
            {
                IsNew = false;
                // Loads only when no view exists yet and no load is running; if View is still null
                // after a failure, a later activation tries again.
                if (View == null && !IsLoading)
                {
                    await LoadInteractiveAsync();
                }
            };
        }

        private async Task LoadInteractiveAsync()
        {
            var job = new Job("Loading result", false) { Operation = Document.Name };
            try
            {
                IsLoading = true;
                job.Task = Document.LoadAsync(job.Cancellation, job.ProgressReport);
                // The load dialog is shown with a 500 ms span, unlike the save dialog, and the
                // job's cancellation token is passed to LoadAsync.
                mUIServices.JobDialogs.DialogFor(job, this).Show(TimeSpan.FromMilliseconds(500));
                await job.Task;
                // The child view is added only after the load completes, and View is announced
                // again because its value comes from Document.
                AddChildView(View);
                NotifyPropertyChanged(nameof(View));
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Error", "The result could not be loaded.", e.Message, MessageIcon.Error, this);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task SaveInteractiveAsync()
        {
            var job = new Job("Saving result", false) { Operation = Document.Name };
            try
            {
                IsBusy = true;
                job.Task = Document.SaveAsync(job.ProgressReport);
                mUIServices.JobDialogs.DialogFor(job, this).Show();
                await job.Task;
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Error", "There was a problem saving the result.", e.Message, MessageIcon.Error, this);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
