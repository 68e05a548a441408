/*
 * Keeps a live-sorted collection of analysis hosts in step with the parent experiment view's
 * analyses list, and adds or removes a child view for each analysis as it appears or disappears.
 * The constructor subscribes to that list's change notifications, and Dispose must run to detach
 * the handler again. If a selection is requested before a matching host exists, it is remembered
 * and applied after a later list change. The commands open tool views for the experiment, or
 * create a new result through a dialog, an availability check, a start step and a load step.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
    public class VMExperimentViewResults : VMViewPage, IDisposable
    {
        private VMNewAnalysis mNewAnalysis;
        private IUIServices mUIServices;
        /// <summary>
        /// Analysis requested through SelectAnalysis before a host for it existed; only the most
        /// recent request is kept, and it is cleared once shown.
        /// </summary>
        private AnalysisDocument mPreselectedAnalysis;
        private IHstudioControl mHstudioControl;

        public VMExperimentView ExperimentView { get; }
        public VMExperiment Experiment => ExperimentView.Experiment;
        public ObservableCollection<VMAnalysisDocumentHost> Analyses { get; }
        /// <summary>
        /// Sorted newest first by the hosted document's CreateTime; live sorting moves items when
        /// that value changes on them.
        /// </summary>
        public ListCollectionView AnalysesView { get; }

        public VMAnalysisDocumentHost SelectedAnalysis
        {
            get => mSelectedAnalysis;
            set => SetProperty(ref mSelectedAnalysis, value);
        }
        private VMAnalysisDocumentHost mSelectedAnalysis;

        /// <summary>
        /// Each read of a command property builds a new RelayCommand; creating a result is disabled
        /// while the experiment is ongoing.
        /// </summary>
        public ICommand CreateNewResultCommand => new RelayCommand(async i => await CreateNewResultInteractiveAsync(), i => !Experiment.IsOngoing);
        /// <summary>
        /// Each tool command is enabled only while the matching license flag on mHstudioControl is
        /// true.
        /// </summary>
        public ICommand StartTrackingCommand => new RelayCommand(async i => await mHstudioControl.ShowTracking(Experiment.Model), _ => mHstudioControl.IsTrackingLicensed);
        public ICommand StartWoundHealingCommand => new RelayCommand(async i => await mHstudioControl.ShowWoundHealing(Experiment.Model), i => mHstudioControl.IsWoundHealingLicensed);
        public ICommand StartMorphologyCommand => new RelayCommand(async i => await mHstudioControl.ShowMorphology(Experiment.Model), i => mHstudioControl.IsMorphologyLicensed);

        public VMExperimentViewResults(VMExperimentView experimentView, IVMExperimentAnalyses experimentAnalyses, IUIServices uiServices, IHstudioControl hstudio)
        {
            ExperimentView = experimentView;
            mUIServices = uiServices;
            mHstudioControl = hstudio;
            // Experiment reads through ExperimentView, so ExperimentView has to be assigned before
            // this line.
            mNewAnalysis = experimentAnalyses.NewAnalysis(Experiment.Model);
            Analyses = new ObservableCollection<VMAnalysisDocumentHost>();
            AnalysesView = new ListCollectionView(Analyses);
            AnalysesView.IsLiveSorting = true;
            AnalysesView.SortDescriptions.Add(new SortDescription("Document.CreateTime", ListSortDirection.Descending));
            ((System.Collections.Specialized.INotifyCollectionChanged)ExperimentView.AnalysesList.Analyses).CollectionChanged += HandleAnalysesListChanged;
            // The page may have no selected child because the analyses list can be empty.
            Page.MustHaveSelectedChild = false;
            // Builds hosts for analyses that were already in the list before the subscription
            // above.
            SynchronizeAnalyses();
        }

        public void Dispose()
        {
            ((System.Collections.Specialized.INotifyCollectionChanged)ExperimentView.AnalysesList.Analyses).CollectionChanged -= HandleAnalysesListChanged;
        }

        /// <summary>
        /// Activates the host at once if one exists; otherwise stores the document so
        /// HandleAnalysesListChanged can show it later.
        /// </summary>
        public void SelectAnalysis(AnalysisDocument document)
        {
            if (!ShowAnalysisIfAvailable(document))
            {
                mPreselectedAnalysis = document;
            }
        }

        private void HandleAnalysesListChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Synchronizing first ensures hosts exist for newly added documents before they are
            // flagged.
            SynchronizeAnalyses();
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var doc in e.NewItems.OfType<VMAnalysisDocument>())
                {
                    // Hosts are matched to the added view models with ==, not through their Model.
                    var host = Analyses.FirstOrDefault(h => h.Document == doc);
                    if (host != null) host.IsNew = true;
                }
            }

            // Retries a pending selection after every change and clears it only once it has been
            // shown.
            if (ShowAnalysisIfAvailable(mPreselectedAnalysis))
                mPreselectedAnalysis = null;
        }

        private void SynchronizeAnalyses()
        {
            // Walks backwards so RemoveAt does not shift indices that are still to be visited.
            for (int i = Analyses.Count - 1; i >= 0; i--)
            {
                if (!ExperimentView.AnalysesList.Analyses.Contains(Analyses[i].Document))
                {
                    RemoveChildView(Analyses[i]);
                    Analyses.RemoveAt(i);
                }
            }

            // Adds a host and child view for each document that has none, so repeated calls never
            // create duplicates.
            foreach (var document in ExperimentView.AnalysesList.Analyses)
            {
                if (!Analyses.Any(a => a.Document == document))
                {
                    var newHost = new VMAnalysisDocumentHost(document, mUIServices);
                    Analyses.Add(newHost);
                    AddChildView(newHost);
                }
            }

            // If the active page has lost all its children, the parent selects its first child, so
            // an empty page is not left showing.
            if (Page.IsActive && !Page.Children.Any())
            {
                Page.Parent.SelectFirstChild();
            }
        }

        private bool ShowAnalysisIfAvailable(AnalysisDocument document)
        {
            // Matches on the model AnalysisDocument wrapped by the host's view model; returns
            // false when no host matches.
            var host = Analyses.FirstOrDefault(a => a.Document.Model == document);
            if (host != null)
            {
                host.ActivateView();
                return true;
            }
            return false;
        }

        private async Task CreateNewResultInteractiveAsync()
        {
            // Null means no licensed analysis matches the experiment, and the user is told so.
            var createResultView = mNewAnalysis.PrepareForNewAnalysis();
            if (createResultView == null)
            {
                // No licensed analysis with matching types found
                mUIServices.MessageBoxes.Show("Analysis not supported", "There are no licensed guided assay analyses available that can analyze the experiment.",
                    icon: MessageIcon.Information);
                return;
            }
            await mUIServices.Windows.Show(createResultView);
            // Continues only if the user picked a type and confirmed creation in the dialog.
            if (createResultView.SelectedAnalysisType != null && createResultView.CreateNew)
            {
                // A false result from this interactive check aborts without starting anything.
                if (!mNewAnalysis.CheckAnalysisAvailableInteractive(createResultView.SelectedAnalysisType))
                    return;
                var newAnalysis = await mNewAnalysis.StartNewAnalysisInteractiveAsync(createResultView.SelectedAnalysisType.Type,
                    createResultView.Name, createResultView.EveryXTimepoint, createResultView.UseResultsCache, createResultView.UseBadImagesCache,
                    createResultView.SelectedTimepointIndex, createResultView.UseSelectedOldAnalysis, createResultView.SelectedOldAnalysis);
                // A null result means no analysis was started; otherwise it is loaded with no
                // cancellation.
                if (newAnalysis != null)
                    await newAnalysis.LoadAsync(CancellationToken.None);
            }
        }
    }
}
