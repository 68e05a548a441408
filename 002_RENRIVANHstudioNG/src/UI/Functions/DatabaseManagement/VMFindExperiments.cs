/*
 * Scans a database with a legacy experiment miner, passing the GUIDs of experiments the database
 * lister already holds, and lists the results so the user can select some and import them. Loading
 * starts from the constructor on a background task with a cancellation source that Dispose
 * cancels; LoadingCompleted turns true at the end whatever the outcome, which drives the found and
 * not-found flags. Importing saves and registers each selected experiment on a background job and
 * then closes the view, whether it succeeded, was cancelled or failed.
 */
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Versioning;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    public class VMFindExperiments : VMView, IDisposable
    {
        #region Object properties

        private VMImageDB mDatabase;
        private IUIServices mUIServices;
        private CancellationTokenSource mLoadTaskCTS;
        #endregion
        #region Observable properties

        public ObservableCollection<VMExperiment> FoundExperiments { get; }

        private bool mLoadingCompleted;
        /// <summary>
        /// The dependent flags are notified only here, not when FoundExperiments changes; loading
        /// adds all results before setting this to true, so the flags see the final list.
        /// </summary>
        public bool LoadingCompleted
        {
            get { return mLoadingCompleted; }
            set
            {
                if (SetProperty(ref mLoadingCompleted, value))
                {
                    NotifyPropertyChanged(nameof(DidFindExperiments));
                    NotifyPropertyChanged(nameof(DidntFindExperiments));
                }
            }
        }
        public bool DidFindExperiments
        {
            get { return LoadingCompleted && FoundExperiments.Any(); }
        }
        public bool DidntFindExperiments
        {
            get { return LoadingCompleted && !FoundExperiments.Any(); }
        }
        #endregion
        #region Commands

        /// <summary>
        /// Enabled only while at least one found experiment is selected.
        /// </summary>
        public ICommand ImportCommand
        {
            get { return new RelayCommand(async _ => await ImportAsync(), _ => FoundExperiments.Any(e => e.IsSelected)); }
        }
        #endregion
        #region Object lifecycle

        public VMFindExperiments(VMImageDB database, IUIServices uiServices)
        {
            mDatabase = database;
            mUIServices = uiServices;

            FoundExperiments = new ObservableCollection<VMExperiment>();
            // Not awaited; LoadExperimentsAsync catches every exception itself.
            LoadExperimentsAsync();
        }
        public void Dispose()
        {
            // The source is null once loading has ended, so disposing afterwards does nothing.
            mLoadTaskCTS?.Cancel();
        }
        #endregion
        #region Load experiments

        private async Task LoadExperimentsAsync()
        {
            var dataMiner = new LegacyExperimentMiner(mDatabase.Model);
            try
            {
                mLoadTaskCTS = new CancellationTokenSource();

                var existingExperiments = ModelDatabaseLister.ListerForDatabase(mDatabase.Model).GetExperiments();

                var modelExperiments = await Task.Run(() =>
                {
                    var guids = existingExperiments.Select(e => e.GUID);
                    return dataMiner.BuildExperiments(guids, mLoadTaskCTS.Token);
                });

                // Checked again after mining so a cancellation arriving late discards the results
                // instead of adding them.
                mLoadTaskCTS.Token.ThrowIfCancellationRequested();

                foreach (var modelExperiment in modelExperiments)
                {
                    var vmExperiment = new VMExperiment(modelExperiment);
                    FoundExperiments.Add(vmExperiment);
                }
            }
            catch { /* show empty results screen */ }
            finally
            {
                // Disposes the miner and the source and clears the field so a later Dispose has
                // nothing to cancel.
                dataMiner.Dispose();
                mLoadTaskCTS.Dispose();
                mLoadTaskCTS = null;

                LoadingCompleted = true;
            }
        }
        #endregion
        #region Import experiments

        /// <summary>
        /// The job dialog is shown before the task is assigned; the view closes in every outcome,
        /// so the user gets one import attempt per view.
        /// </summary>
        private async Task ImportAsync()
        {
            var job = new Job("Importing", cancellable: true);
            mUIServices.JobDialogs.DialogFor(job, this).Show();
            try
            {
                job.Task = Task.Run(() => DoImport(job.Cancellation));
                await job.Task;
            }
            catch (OperationCanceledException) { /* user cancelled */ }
            catch(Exception ex)
            {
                App.LogException(ex);
                mUIServices.MessageBoxes.Show("Error",
                    "There was a problem creating the experiment.",
                    ex.Message,
                    MessageIcon.Error,
                    this);
            }
            finally { CloseView(false); }
        }
        /// <summary>
        /// Runs on the thread pool; cancellation is checked before each experiment, so experiments
        /// already saved and registered stay imported. Each one is registered with the lister of
        /// its own storage database.
        /// </summary>
        private void DoImport(CancellationToken cancel)
        {
            foreach (var vm in FoundExperiments.Where(e => e.IsSelected))
            {
                cancel.ThrowIfCancellationRequested();
                // export the data
                vm.SaveToStorage();
                // update database registration
                ModelDatabaseLister.ListerForDatabase(vm.Model.Storage.Database).RegisterNewExperiment(vm.Model);
            }
        }
        #endregion
    }
}
