using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.CellCount;
using RENRIVAN.HstudioNG.Models.Analysis.CellQC;
using RENRIVAN.HstudioNG.Models.Analysis.DoseResponse;
using RENRIVAN.HstudioNG.Models.Analysis.ImmuneCellActivation;
using RENRIVAN.HstudioNG.Models.Analysis.Motility;
using RENRIVAN.HstudioNG.Models.Analysis.Proliferation;
using RENRIVAN.HstudioNG.Models.Analysis.SingleMorphology;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// Manages loading of the analysis into memory, as well as exposing commands/property to
    /// the front-end views
    /// </summary>
    public class VMAnalysisDocument : VMBase
    {
        IAnalysisStore mStore;
        IUIServices mUIServices;

        /// <summary>
        /// Non-null while the document is open. LoadAsync checks it to skip a second load, and
        /// Unload disposes it and sets it back to null.
        /// </summary>
        IDisposable mDocumentHandle;
        /// <summary>
        /// Passed as the owner to every dialog this class shows.
        /// </summary>
        object mOwnerVM;

        /// <summary>
        /// A new command object is created each time this property is read.
        /// </summary>
        public ICommand RenameCommand => new RelayCommand(p => RenameInteractive());
        public ICommand DeleteCommand => new RelayCommand(p => DeleteInteractive());

        /// <summary>
        /// The underlying analysis document
        /// </summary>
        public AnalysisDocument Model { get; }

        private VMAnalysisView mView;
        /// <summary>
        /// The view associated with the analysis document
        /// </summary>
        public VMAnalysisView View { get => mView; private set => SetProperty(ref mView, value, "View"); }

        #region Properties

        /// <summary>
        /// The analysis type of the document
        /// </summary>
        public AnalysisType AnalysisType => Model.AnalysisType;

        /// <summary>
        /// String representation of the analysis type
        /// </summary>
        public string TypeString => AnalysisInfo.FromType(Model.AnalysisType).NameLong;

        /// <summary>
        /// The title of the analysis - combines the experiment title and analysis name
        /// </summary>
        public string Title => Model.Analysis == null ? Name : Model.Analysis.Experiment.Title + ": " + Name;

        /// <summary>
        /// The url to the analysis document icon
        /// </summary>
        public string IconPath => AnalysisInfo.FromType(Model.AnalysisType).IconPath;

        /// <summary>
        /// The name of the analysis document
        /// </summary>
        public string Name => Model.Name;

        /// <summary>
        /// The time when the document was last saved
        /// </summary>
        public DateTime LastSaveTime => Model.LastSaveTime;
        /// <summary>
        /// String representation of the last save time
        /// </summary>
        public string LastSaveTimeString => LastSaveTime.ToShortDateString() + " " + LastSaveTime.ToShortTimeString();
        /// <summary>
        /// The time when the document was created
        /// </summary>
        public DateTime CreateTime => Model.CreateTime;
        /// <summary>
        /// String representation of the create time
        /// </summary>
        public string CreateTimeString => CreateTime.ToShortDateString() + " " + CreateTime.ToShortTimeString();

        /// <summary>
        /// True if the analysis is a preview, used when export analysis data
        /// to determine whether the replicates are preview or the real run
        /// </summary>
        public bool IsPreview => Model.IsPreview;

        /// <summary>
        /// True if the analysis document uses treatments
        /// </summary>
        public bool UsesTreatments => AnalysisInfo.FromType(Model.AnalysisType).UsesTreatments;

        /// <summary>
        /// True if the analysis document uses conditions and doses
        /// </summary>
        public bool UsesConditionsAndDoses => AnalysisInfo.FromType(Model.AnalysisType).UsesConditionsAndDoses;

        #endregion

        #region Constructors and Disposal

        /// <summary>
        /// Subscribes to the model's PropertyChanged. Dispose must be called to detach it,
        /// otherwise the model's event keeps this view model reachable.
        /// </summary>
        public VMAnalysisDocument(AnalysisDocument model, IAnalysisStore store, IUIServices uiServices, object ownerVM)
        {
            Model = model;
            mStore = store;
            mUIServices = uiServices;
            mOwnerVM = ownerVM;

            Model.PropertyChanged += HandleDocumentPropertyChanged;
        }

        public void Dispose()
        {
            // Releases the view and the open handle before detaching from the model.
            Unload();

            Model.PropertyChanged -= HandleDocumentPropertyChanged;
        }

        #endregion

        #region Load/Save/Delete

        /// <summary>
        /// Read analysis document from disk into memory, unloading it again
        /// and rethrowing if there is an issue
        /// </summary>
        /// <param name="cancel"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task LoadAsync(CancellationToken cancel, IProgress<ProgressToken> progress = null)
        {
            // A second call does nothing, even while the first is still loading, because the
            // handle is set before the first await.
            if (mDocumentHandle != null)
                return;

            try
            {
                var pg = new ProgressGenerator(progress);

                // The document is opened first, so a failure at any later step is undone by Unload
                // in the catch.
                mDocumentHandle = Model.Open();

                // Storage is read only when no analysis is in memory yet; a document that already
                // has one skips straight to the view. That read is given progress up to 80, and
                // the view load the rest up to 100.
                if (Model.Analysis == null)
                {
                    await Task.Run(() => Model.LoadFromStorage(cancel, pg.ObserveTo(80).NewTokenProgress()));
                }

                // CreateView throws NotSupportedException for an unmapped analysis type, and the
                // catch then unloads.
                View = CreateView(Model.Analysis);

                // With no storage, the view is created but no saved view state is restored.
                if (Model.Storage != null)
                {
                    mView.LoadView(Model.Storage, cancel, pg.ObserveTo(100).NewTokenProgress());
                }
            }
            catch
            {
                // Clears the handle so a later LoadAsync can try again, then rethrows the original
                // exception.
                Unload();

                throw;
            }
        }
        public void Unload()
        {
            // View is cleared before the old view is disposed, so bindings let go of it first.
            var view = View;
            View = null;
            view?.Dispose();

            mDocumentHandle?.Dispose();
            // Reset so the next LoadAsync opens the document again.
            mDocumentHandle = null;
        }

        /// <summary>
        /// Save the analysis document to disk
        /// </summary>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task SaveAsync(IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);

            // The model is saved first, with progress up to 90, then the view state, up to 100.
            // Neither step can be cancelled.
            await Task.Run(() => Model.SaveToStorage(CancellationToken.None, pg.ObserveTo(90).NewTokenProgress()));

            // With no loaded view, only the model is saved.
            if (mView != null)
            {
                await Task.Run(() => mView.SaveView(Model.Storage, CancellationToken.None, pg.ObserveTo(100).NewTokenProgress()));
            }
        }

        /// <summary>
        /// Delete the analysis document, unloaded it from memory,
        /// and remove it from the containing store
        /// </summary>
        public void Delete()
        {
            // The view and the open handle are released before the document leaves the store and
            // its storage is deleted.
            Unload();

            mStore.Remove(Model);
            Model.DeleteStorage();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Show rename dialog and perform a rename if the user
        /// enters a valid name
        /// </summary>
        public void RenameInteractive()
        {
            // The validator rejects only null or empty text, so a name made of spaces is accepted.
            var newName = mUIServices.InputDialogs.Show(
                "Rename result",
                "Enter new result name",
                Name,
                (n) => string.IsNullOrEmpty(n) ? "The name cannot be empty" : null,
                mOwnerVM
            );

            // A null or empty result leaves the name unchanged.
            if (!string.IsNullOrEmpty(newName))
            {
                try
                {
                    // Any failure here is logged and shown with the full exception text, and is
                    // not rethrown.
                    Model.Rename(newName);
                }
                catch (Exception ex)
                {
                    App.LogException(ex);

                    mUIServices.MessageBoxes.Show(
                        "Error",
                        "There was a problem renaming the result.",
                        ex.ToString(),
                        MessageIcon.Error,
                        mOwnerVM);
                }
            }
        }

        /// <summary>
        /// Show delete dialog and delete the document if the
        /// user confirms
        /// </summary>
        public void DeleteInteractive()
        {
            // The default answer is No, so only an explicit Yes deletes.
            var msgResult = mUIServices.MessageBoxes.Show(
                "Delete",
                "Do you want to delete the guided assay result?" + Environment.NewLine + Environment.NewLine + "The experiment and captured images will not be deleted.",
                null,
                Icons.Icon(PackIconFontAwesomeKind.TrashAltSolid, Brushes.DarkRed),
                MessageOptions.YesNo,
                MessageResult.No,
                mOwnerVM);

            if (msgResult == MessageResult.Yes)
            {
                Delete();
            }
        }

        #endregion

        #region Event Handlers

        void HandleDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new analysis is passed to the loaded view. Title is raised too, because it reads
            // the analysis' experiment.
            if (e.PropertyName == "Analysis")
            {
                if (mView != null)
                    mView.SetModel(Model.Analysis);

                NotifyPropertyChanged("Title");
            }

            // Each model property is raised again together with the strings derived from it, such
            // as CreateTimeString.
            if (e.PropertyName == "AnalysisType")
            {
                NotifyPropertyChanged("AnalysisType");
                NotifyPropertyChanged("TypeString");
                NotifyPropertyChanged("IconPath");
            }
            else if (e.PropertyName == "CreateTime")
            {
                NotifyPropertyChanged("CreateTime");
                NotifyPropertyChanged("CreateTimeString");
            }
            else if (e.PropertyName == "LastSaveTime")
            {
                NotifyPropertyChanged("LastSaveTime");
                NotifyPropertyChanged("LastSaveTimeString");
            }
            else if (e.PropertyName == "Name")
            {
                // Title is built from Name, so it changes too.
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("Title");
            }
            else if (e.PropertyName == "IsPreview")
            {
                NotifyPropertyChanged("IsPreview");
            }
        }

        #endregion

        /// <summary>
        /// Picks the view model from the analysis' runtime type. Any other type, including null,
        /// throws NotSupportedException.
        /// </summary>
        private VMAnalysisView CreateView(AnalysisBase analysis)
        {
            VMAnalysisView document = null;
            switch (analysis)
            {
                case ProliferationAnalysis proliferation:
                    document = new VMProliferationAnalysisView(analysis as ProliferationAnalysis, this, mUIServices);
                    break;
                case MotilityAnalysis motility:
                    document = new VMMotilityAnalysisView(analysis as MotilityAnalysis, this, mUIServices);
                    break;
                case CellQCAnalysis cellQC:
                    document = new VMCellQCAnalysisView(analysis as CellQCAnalysis, this, mUIServices);
                    break;
                case CellCountAnalysis cellCount:
                    document = new VMCellCountAnalysisView(analysis as CellCountAnalysis, this, mUIServices);
                    break;
                case DoseResponseAnalysis doseResponse:
                    document = new VMDoseResponseAnalysisView(analysis as DoseResponseAnalysis, this, mUIServices);
                    break;
                case SingleMorphologyAnalysis singleMorphology:
                    document = new VMSingleMorphologyAnalysisView(analysis as SingleMorphologyAnalysis, this, mUIServices);
                    break;
                case ImmuneCellActivationAnalysis immuneCellActivation:
                    document = new VMImmuneCellActivationAnalysisView(analysis as ImmuneCellActivationAnalysis, this, mUIServices);
                    break;
                default:
                    throw new NotSupportedException("Unsupported analysis type");
            }

            return document;
        }
    }
}
