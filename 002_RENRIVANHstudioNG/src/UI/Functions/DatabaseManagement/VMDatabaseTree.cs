/*
 * Mirrors an observable list of image databases as child nodes under one root tree item, keeps the
 * selected database in step with the tree's selected node in both directions, and offers cut, copy
 * and paste of experiment nodes between databases. Changes to Databases rebuild and reorder Root's
 * children, and selection changes reported by Root refresh every derived selection property. Cut
 * and Copy store the chosen node in a shared field; Paste reads it, asks for confirmation, runs
 * the copy or move on a background task shown in a job dialog, and then clears it. The busy flag
 * makes a second paste return at once while one is still running.
 */
using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using Metro = RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    public class VMDatabaseTree : VMBase
    {
        #region Object data
        /// <summary>
        /// Node chosen by the last Cut or Copy, read by the paste helpers; its IsCut flag decides
        /// whether a paste moves or copies, and PasteAsync resets it to null when it finishes.
        /// </summary>
        private VMDatabaseTreeItem mCutCopyItem;

        private IUIServices mUIServices;
        private object mOwnerVM;
        #endregion
        #region Event dispatching

        /// <summary>
        /// Raised when Root reports a change of IsChecked; see HandleTreePropertyChanged.
        /// </summary>
        public event Action CheckedStatusChanged;
        #endregion
        #region Observable data

        public ObservableCollection<VMImageDB> Databases { get; }

        public bool HasDatabases
        {
            get { return Databases.Any(); }
        }

        private VMImageDB mSelectedDatabase;
        public VMImageDB SelectedDatabase
        {
            get { return mSelectedDatabase; }
            // Pushes a new value into the tree only when the tree does not already select that
            // database, so the round trip through HandleTreePropertyChanged (which sets this
            // property from the tree) stops after one step. Setting null leaves the tree selection
            // untouched.
            set
            {
                if (mSelectedDatabase != value)
                {
                    mSelectedDatabase = value;
                    if (mSelectedDatabase != null && GetSelectedDatabaseInTree() != mSelectedDatabase)
                        SetSelectedDatabaseInTree(mSelectedDatabase);
                    NotifyPropertyChanged(nameof(SelectedDatabase));
                }
            }
        }

        /// <summary>
        /// These selection getters read Root live; HandleTreePropertyChanged raises change
        /// notifications for all six together when Root's selection moves.
        /// </summary>
        public VMDatabaseTreeItem SelectedNode
        {
            get { return Root.SelectedNode; }
        }
        public bool HasSelectedNode
        {
            get { return Root.SelectedNode != null; }
        }
        public VMDatabaseTreeItemDatabase SelectedDatabaseNode
        {
            get { return Root.SelectedNode as VMDatabaseTreeItemDatabase; }
        }
        public bool HasSelectedDatabaseNode
        {
            get { return Root.SelectedNode is VMDatabaseTreeItemDatabase; }
        }
        public VMDatabaseTreeItemExperiment SelectedExperimentNode
        {
            get { return Root.SelectedNode as VMDatabaseTreeItemExperiment; }
        }
        public bool HasSelectedExperimentNode
        {
            get { return Root.SelectedNode is VMDatabaseTreeItemExperiment; }
        }

        public VMDatabaseTreeItem Root { get; }

        public bool ShowOngoingExperiments { get; set; }
        public bool ShowUnhandledExperiments { get; set; }
        public bool Checkable { get; set; }
        public int NbrOfProjectsChecked { get { return 0; } }
        public int NbrOfGroupsChecked { get { return 0; } }
        public int NbrOfFramesChecked { get { return 0; } }
        #endregion
        #region Commands

        /// <summary>
        /// Each read builds a new command. Executing clears the cut mark of any previously stored
        /// node and stores the parameter unmarked, so a later paste copies. Nodes that are not
        /// experiments may always be copied; experiment nodes are refused while ongoing or of an
        /// unhandled type.
        /// </summary>
        public ICommand CopyCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    if (mCutCopyItem != null)
                        mCutCopyItem.IsCut = false;
                    mCutCopyItem = p as VMDatabaseTreeItem;
                },
                p =>
                {
                    var node = p as VMDatabaseTreeItemExperiment;
                    return node == null || !(node.Experiment.IsOngoing || node.Experiment.IsUnhandledExperimentType);
                },
                    "Copy",
                    Metro.Icons.Icon(PackIconMaterialKind.ContentCopy),
                    "Copy the item");
            }
        }
        /// <summary>
        /// Same as CopyCommand except the stored node is marked IsCut, so a later paste moves it; a
        /// parameter that is not a tree item leaves nothing stored.
        /// </summary>
        public ICommand CutCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    if (mCutCopyItem != null) mCutCopyItem.IsCut = false;
                    mCutCopyItem = p as VMDatabaseTreeItem;
                    if (mCutCopyItem != null) mCutCopyItem.IsCut = true;
                },
                p =>
                {
                    var node = p as VMDatabaseTreeItemExperiment;
                    return node == null || !(node.Experiment.IsOngoing || node.Experiment.IsUnhandledExperimentType);
                },
                "Cut",
                Metro.Icons.Icon(PackIconMaterialKind.ContentCut),
                "Cut the item");
            }
        }
        /// <summary>
        /// CanExecute also rewrites the command's Header and ToolTip for the target under the
        /// pointer, so the menu text describes the pending paste; the call with null sets the
        /// default texts before the command is first shown.
        /// </summary>
        public ICommand PasteCommand
        {
            get
            {
                var cmd = new RelayCommand();
                cmd.ExecuteFunc = async p => await PasteAsync(p as VMDatabaseTreeItem);
                cmd.CanExecuteFunc =
                    p =>
                    {
                        UpdatePasteCommand(cmd, p as VMDatabaseTreeItem);
                        return CanPasteAt(p as VMDatabaseTreeItem);
                    };
                cmd.Icon = Metro.Icons.Icon(PackIconMaterialKind.ContentPaste);
                UpdatePasteCommand(cmd, null);
                return cmd;
            }
        }
        #endregion
        #region Object lifecycle

        /// <summary>
        /// Databases is empty when subscribed, so no collection event can reach the handler before
        /// Root, which it uses, exists.
        /// </summary>
        public VMDatabaseTree(IUIServices uiServices, object ownerVM)
        {
            mUIServices = uiServices;
            mOwnerVM = ownerVM;

            Databases = new ObservableCollection<VMImageDB>();
            Databases.CollectionChanged += HandleDatabasesCollectionChanged;

            Root = new VMDatabaseTreeItem(this, null, mUIServices, mOwnerVM) { IsExpanded = true };
            Root.PropertyChanged += (s, e) => HandleTreePropertyChanged(Root, e);
        }
        public void Dispose()
        {
            Root.Dispose();
        }
        #endregion
        #region Commands

        /// <summary>
        /// Stores the experiment GUID on the database node for that node's own use; does nothing
        /// when the database has no node.
        /// </summary>
        public void CheckExperimentOnDatabaseNodeExpanded(VMImageDB db, Guid experiment)
        {
            var node = GetNodeForDatabase(db);
            if (node != null)
            {
                node.CheckInitialExperiment = experiment;
            }
        }
        public void SetDatabaseNodeExpanded(VMImageDB db, bool expanded)
        {
            var node = GetNodeForDatabase(db);
            if (node != null)
            {
                node.IsExpanded = expanded;
            }
        }
        #endregion
        #region Queries

        /// <summary>
        /// Returns an empty list when the database has no node; otherwise the node's own call
        /// replaces it with a new list.
        /// </summary>
        public void GetCheckedItems(VMImageDB db, out System.Collections.Generic.List<Guid> experiments)
        {
            experiments = new System.Collections.Generic.List<Guid>();
            var node = GetNodeForDatabase(db);
            if (node != null)
                node.GetCheckedItems(out experiments);
        }
        #endregion
        #region Event handling

        private void HandleTreePropertyChanged(VMDatabaseTreeItem tree, PropertyChangedEventArgs e)
        {
            // Setting SelectedDatabase from the tree does not write back, because the setter sees
            // the tree already selects it.
            if (e.PropertyName == "SelectedNode")
            {
                SelectedDatabase = GetSelectedDatabaseInTree();

                NotifyPropertyChanged(nameof(SelectedNode));
                NotifyPropertyChanged(nameof(HasSelectedNode));
                NotifyPropertyChanged(nameof(SelectedDatabaseNode));
                NotifyPropertyChanged(nameof(HasSelectedDatabaseNode));
                NotifyPropertyChanged(nameof(SelectedExperimentNode));
                NotifyPropertyChanged(nameof(HasSelectedExperimentNode));
            }
            else if (e.PropertyName == nameof(VMDatabaseTreeItem.IsChecked))
                CheckedStatusChanged?.Invoke();
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Walks up the parent chain to the first database node and returns its database, or null
        /// for Root, for null, or for a node with no database ancestor. Example: an experiment node
        /// returns the Database of its parent database node.
        /// </summary>
        private VMImageDB GetDatabaseForNode(VMDatabaseTreeItem node)
        {
            while (node != null && !(node is VMDatabaseTreeItemDatabase))
                node = node.Parent;
            if (node is VMDatabaseTreeItemDatabase)
                return (node as VMDatabaseTreeItemDatabase).Database;
            else
                return null;
        }
        /// <summary>
        /// Searches only Root's direct children, matching by reference; null when the database is
        /// not listed.
        /// </summary>
        private VMDatabaseTreeItemDatabase GetNodeForDatabase(VMImageDB db)
        {
            return Root.Children
                .OfType<VMDatabaseTreeItemDatabase>()
                .FirstOrDefault(c => c.Database == db);
        }
        private VMImageDB GetSelectedDatabaseInTree()
        {
            return GetDatabaseForNode(Root.SelectedNode);
        }
        private void SetSelectedDatabaseInTree(VMImageDB db)
        {
            var node = GetNodeForDatabase(db);
            if (node != null)
                node.IsSelected = true;
        }
        /// <summary>
        /// On any change, matches existing nodes to databases by reference, creates a node for each
        /// new database, disposes nodes whose database was removed, then sorts the nodes into the
        /// collection's order.
        /// </summary>
        private void HandleDatabasesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // update the tree items
            Root.Children.SynchronizeWith(Databases,
                (treeItem, db) =>
                    treeItem is VMDatabaseTreeItemDatabase &&
                    (treeItem as VMDatabaseTreeItemDatabase).Database == db,
                db => new VMDatabaseTreeItemDatabase(this, Root, db, mUIServices, mOwnerVM),
                treeItem => treeItem.Dispose());
            // order them to match the order in the collection
            Root.Children.OrderAs(i =>
                (i as VMDatabaseTreeItemDatabase).Database,
                Databases);
            // let the view know the view model changed
            NotifyPropertyChanged(nameof(HasDatabases));
        }
        #endregion
        #region Paste

        /// <summary>
        /// Builds menu text from the stored node and the target. Example: after cutting experiment
        /// "A" from database "X", hovering database "Y" gives header "Paste experiment" and
        /// tooltip: Moves experiment "A" from database "X" into the database. The "from database"
        /// part is added only when source and target databases differ, and type and place stay
        /// empty for other node kinds.
        /// </summary>
        private void UpdatePasteCommand(RelayCommand cmd, VMDatabaseTreeItem target)
        {
            string header = "Paste";
            string tooltip = "Paste the copied item";
            if (mCutCopyItem != null && target != null)
            {
                var sourceDb = GetDatabaseForNode(mCutCopyItem);
                var destDB = GetDatabaseForNode(target);
                string type = "";
                string which = "";
                if (mCutCopyItem is VMDatabaseTreeItemExperiment)
                {
                    type = "experiment";
                    which = "experiment \"" + (mCutCopyItem as VMDatabaseTreeItemExperiment).Experiment.Title + "\"";
                }
                if (sourceDb != destDB)
                    which += " from database \"" + sourceDb.Name + "\"";

                string place = "";
                if (target is VMDatabaseTreeItemDatabase)
                {
                    place = "database";
                }

                header = "Paste " + type;
                if (mCutCopyItem.IsCut)
                    tooltip = "Moves " + which + " into the " + place + ".";
                else
                    tooltip = "Copies " + which + " into the " + place + ".";
            }
            else
            {
                header = "Paste";
                tooltip = "Paste the copied item";
            }
            cmd.Header = header;
            cmd.ToolTip = tooltip;
        }
        /// <summary>
        /// Pasting needs a stored experiment node and a database node as target; every other
        /// combination disables the command.
        /// </summary>
        private bool CanPasteAt(VMDatabaseTreeItem target)
        {
            return
                mCutCopyItem != null &&                         // there is an experiment to move
                mCutCopyItem is VMDatabaseTreeItemExperiment &&
                target is VMDatabaseTreeItemDatabase;           // destination is a database
        }
        /// <summary>
        /// Copying always asks for confirmation, with wording that depends on whether the target is
        /// the source database. Moving into the same database does nothing but clear the cut.
        /// Moving to another database is refused while the experiment's storage is open, then needs
        /// confirmation. Declining or being refused returns before the job and keeps the stored
        /// node.
        /// </summary>
        private async Task PasteAsync(VMDatabaseTreeItem target)
        {
            if (IsBusy)
                return;

            VMDatabaseTreeItem sourceItem = this.mCutCopyItem;
            VMDatabaseTreeItem destNode = target;
            VMImageDB sourceDb = GetDatabaseForNode(sourceItem);
            VMImageDB destDB = GetDatabaseForNode(destNode);
            // The cast relies on CanPasteAt having allowed only an experiment node as the stored
            // item.
            var currentExperiment = (sourceItem as VMDatabaseTreeItemExperiment).Experiment;

            bool isCopy = !sourceItem.IsCut;
            if (isCopy)
            {
                // ask for confirmation
                string message;
                if (sourceDb == destDB)
                    message = "Would you like to create a copy of the experiment \"" + currentExperiment.Title + "\"?";
                else
                    message = "Would you like to copy the experiment \"" + currentExperiment.Title + "\" into database \"" + destDB.Name + "\"?";
                if (mUIServices.MessageBoxes.Show("Copy experiment", message, null,
                    MessageIcon.Question, MessageOptions.OkCancel, MessageResult.Ok, mOwnerVM) != MessageResult.Ok)
                    return;
            }
            else
            {
                if (sourceDb == destDB)
                {
                    if (mCutCopyItem != null)
                    {
                        mCutCopyItem.IsCut = false;
                        mCutCopyItem = null;
                    }
                    return;
                }
                else
                {
                    // check that the experiment is not busy
                    if(currentExperiment.Model.Storage.IsOpen)
                    {
                        mUIServices.MessageBoxes.Show("Move experiment",
                            "The experiment is currently in use." + Environment.NewLine + Environment.NewLine +
                            "Please make sure to finish ongoing assays and close open experiments or In-depth analyses before proceeding.",
                            null,
                            MessageIcon.Warning,
                            mOwnerVM);
                        return;
                    }
                    // ask for confirmation
                    string message;
                    message = "Would you like to move the experiment \"" + currentExperiment.Title + "\" into database \"" + destDB.Name + "\"?";
                    if (mUIServices.MessageBoxes.Show("Move experiment", message, null,
                        MessageIcon.Question, MessageOptions.OkCancel, MessageResult.Ok, mOwnerVM) != MessageResult.Ok)
                        return;
                }
            }

            // Listers are looked up on the calling thread before Task.Run; the copy or move itself
            // runs on the thread pool with the job's cancellation token and progress report, while
            // the job dialog shows progress.
            var job = new Job(isCopy ? "Copying" : "Moving", cancellable: true);
            try
            {
                IsBusy = true;
                var sourceAccssor = ModelDatabaseLister.ListerForDatabase(sourceDb.Model);
                var targetAccessor = ModelDatabaseLister.ListerForDatabase(destDB.Model);
                job.Task = Task.Run(() =>
                {
                    if (isCopy)
                        sourceAccssor.CopyExperiment(currentExperiment.Model, targetAccessor, job.Cancellation, job.ProgressReport);
                    else
                        sourceAccssor.MoveExperiment(currentExperiment.Model, targetAccessor, job.Cancellation, job.ProgressReport);
                });
                mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show();
                await job.Task;
                // expand the database node below which the new experiment was created, and select it
                destNode.IsExpanded = true;
                destNode.IsSelected = true;
            }
            catch (OperationCanceledException) { /* user cancelled, ignore */ }
            catch (Exception ex)
            {
                App.LogException(ex);
                // show non-specific error messages for all unprocessed exceptions
                if (FileUtils.IsDiskFull(ex))
                    mUIServices.MessageBoxes.Show("Error", "There is no more space left on the device. The operation could not be completed.", null, MessageIcon.Error, mOwnerVM);
                else
                    mUIServices.MessageBoxes.Show("Error", "An error was encountered during the database operation.", ex.Message, MessageIcon.Error, mOwnerVM);
            }
            finally { IsBusy = false; }

            // Reached after success, cancellation or error, so the stored node is always cleared
            // once a job has run.
            if (mCutCopyItem != null)
            {
                mCutCopyItem.IsCut = false;
                mCutCopyItem = null;
            }
        }
        #endregion
    }
}
