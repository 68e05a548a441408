/*
 * Two tree nodes for a database browser: a database node that lists its experiments as child
 * nodes, and an experiment node that wraps one VMExperiment. The database node opens its database
 * asynchronously before expanding and loads its children lazily. It keeps a loaded child list in
 * step through Reload and the lister's created and deleted events, and it disables or re-enables
 * children as the database goes down or comes up. Visibility of ongoing and unhandled experiments
 * follows flags on the shared browser. Handlers attached in constructors are detached in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.UI.Framework;
using System.Windows.Data;
using RENRIVAN.ImageDatabase;
using static RENRIVAN.HstudioNG.UI.Functions.Hstudio.VMRegularWorkspace;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
	public class VMDatabaseTreeItemDatabase : VMDatabaseTreeItem
	{
		public VMImageDB Database { get; private set; }

		/// <summary>
		/// A new filtered view is built on every read; it lists the browser's databases except this
		/// node's own.
		/// </summary>
		public ICollectionView OtherDatabasesView
		{
			get
			{
				return new ListCollectionView(Browser.Databases)
				{
					Filter = o => !(o is VMImageDB && (VMImageDB)o == Database)
				};
			}
		}

		/// <summary>
		/// When set before children load, LoadChildren checks the experiment node with this GUID;
		/// null checks nothing.
		/// </summary>
		public Guid? CheckInitialExperiment { get; set; }

		public VMDatabaseTreeItemDatabase(
			VMDatabaseTree browser, 
			VMDatabaseTreeItem parent, 
			VMImageDB database, 
			IUIServices uIServices,
			object ownerVM
			)
			: base(browser, parent, uIServices , ownerVM)
		{
			Database = database;
			Database.PropertyChanged += HandleDatabasePropertyChanged;
			ChildrenSortOrder = SortOrder.DateDesc;

			// These events update an already loaded child list without a full reload, and Dispose
			// detaches them.
			Database.Lister.ExperimentCreated += HandleExperimentCreated;
			Database.Lister.ExperimentDeleted += HandleExperimentDeleted;
		}

		public override void Dispose()
		{
			base.Dispose();

			Database.PropertyChanged -= HandleDatabasePropertyChanged;
			Database.Lister.ExperimentCreated -= HandleExperimentCreated;
			Database.Lister.ExperimentDeleted -= HandleExperimentDeleted;
			foreach (var child in Children.OfType<VMDatabaseTreeItemExperiment>())
			{
				child.Experiment.Dispose();
			}
		}

		public override void Reload(VMBase content = null)
		{
			base.Reload(content);
	
			// With no children loaded there is nothing to merge; LoadChildren will build the list
			// from scratch later.
			if (ChildrenLoaded)
			{
				// Merge by GUID: a new experiment that passes the filter gets a new node, while an
				// existing node is kept and reloaded with the fresh VMExperiment, so the node's
				// own state survives.
				var existingExperiments = Children.Cast<VMDatabaseTreeItemExperiment>().ToList();
				var experiments = Database.GetExperiments();

				foreach (var experiment in experiments.Where(e => FilterExperiment(e)))
				{
					var existingExperiment = existingExperiments.FirstOrDefault(c => c.Experiment.GUID == experiment.GUID);

					if (existingExperiment == null)
					{
						Children.Add(CreateChild(experiment));
					}
					else
					{
						// The fresh VMExperiment needs its Operations, just as CreateChild sets
						// them for new children.
						experiment.Operations = new VMExperimentOperations(experiment, mUIServices, mOwnerVM);
						existingExperiment.Reload(experiment);
					}
				}

				// The loop walks backwards so that RemoveAt does not shift indices still to be
				// visited. Only experiments gone from the database are removed; a child that now
				// fails the filter stays.
				for (int i = Children.Count - 1; i >= 0; i--)
				{
					if (!experiments.Any(e => e.GUID == ((VMDatabaseTreeItemExperiment)Children[i]).Experiment.GUID))
					{
						Children[i].Dispose();
						Children.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// An unloaded node that is checked or partly checked loads its children and returns every
		/// GUID. A loaded node returns only children whose IsChecked is true. For example, with A
		/// checked and B partly checked, only A's GUID is returned.
		/// </summary>
		public void GetCheckedItems(out List<Guid> experiments)
		{
			experiments = new List<Guid>();

			if (!ChildrenLoaded)
			{
				if (IsCheckedOrPartlyChecked)
				{
					LoadChildren();
					experiments.AddRange(Children.Select(c => ((VMDatabaseTreeItemExperiment)c).Experiment.GUID));
				}
			}
			else
			{
				foreach (var child in Children.Where(c => c.IsCheckedOrPartlyChecked).Cast<VMDatabaseTreeItemExperiment>())
				{
					if (child.IsChecked.GetValueOrDefault(false))
					{
						experiments.Add(child.Experiment.GUID);
					}
				}
			}
		}

		/// <summary>
		/// A closed database is opened first and IsLoading is shown meanwhile; expansion then runs
		/// in the open callback.
		/// </summary>
		protected override void Expand()
		{
			if (!Database.IsOpen)
			{
				IsLoading = true;
				Database.BeginOpen((d, s) =>
				{
					IsLoading = false;
					DoExpand();
				});
			}
			else
			{
				DoExpand();
			}
		}

		protected override void LoadChildren()
		{
			Children = new ObservableCollection<VMDatabaseTreeItem>
			(
				Database.GetExperiments()
				.Where(e => FilterExperiment(e))
				.Select(e => CreateChild(e))
			);

			// The initial check is applied each time the children are rebuilt, and only if that
			// experiment passed the filter.
			if (CheckInitialExperiment != null)
			{
				VMDatabaseTreeItemExperiment existingExperiment = Children.OfType<VMDatabaseTreeItemExperiment>().FirstOrDefault(c => c.Experiment.GUID == CheckInitialExperiment);

				if(existingExperiment!=null)
				{
					existingExperiment.IsChecked = true;
				}
			}
		}

		protected override void PopulateChild(VMDatabaseTreeItem child)
		{
			if (child is VMDatabaseTreeItemExperiment)
			{
				var experimentChild = child as VMDatabaseTreeItemExperiment;
				// IsPopulated makes the storage load happen at most once per child.
				if (!experimentChild.IsPopulated)
				{
					experimentChild.Populate();
				}
			}
		}

		protected override List<SortDescription> GetChildrenSortDescription(SortOrder order)
		{
			// The paths point into the experiment node's Experiment property; an unknown order
			// returns null.
			if (order == SortOrder.DateAsc) return new SortDescription("Experiment.SetupDate", ListSortDirection.Ascending).InList();
			if (order == SortOrder.DateDesc) return new SortDescription("Experiment.SetupDate", ListSortDirection.Descending).InList();
			if (order == SortOrder.NameAsc) return new SortDescription("Experiment.Title", ListSortDirection.Ascending).InList();
			if (order == SortOrder.NameDesc) return new SortDescription("Experiment.Title", ListSortDirection.Descending).InList();
			return null;
		}

		protected override bool FilterChild(VMDatabaseTreeItem child)
		{
			if(child is VMDatabaseTreeItemExperiment)
			{
				return FilterExperiment(((VMDatabaseTreeItemExperiment)child).Experiment);
			}
			return true;
		}

		private void HandleDatabasePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Coming up enables the children and reloads them to pick up any changes made while
			// down; going down only disables them.
			if (e.PropertyName == nameof(Database.IsUp))
			{
				if (Database.IsUp)
				{
					Children.ForEach(c => c.IsEnabled = true);
					Reload();
				}
            }
            else if (e.PropertyName == nameof(Database.IsDown))
            {
                if (Database.IsDown)
                {
					Children.ForEach(c => c.IsEnabled = false);
				}
            }
		}

		private VMDatabaseTreeItemExperiment CreateChild(VMExperiment experiment)
		{
			experiment.Operations = new VMExperimentOperations(experiment, mUIServices, mOwnerVM);
			return new VMDatabaseTreeItemExperiment(Browser, this, experiment, mUIServices, mOwnerVM);
		}

		private void HandleExperimentCreated(Guid guid)
		{
			// The event is ignored before children load or when a child with this GUID already
			// exists. An experiment the lister cannot find is skipped.
			if (ChildrenLoaded && !Children.Any(c => ((VMDatabaseTreeItemExperiment)c).Experiment.GUID == guid))
			{
				var experiment = Database.Lister.GetExperiment(guid);
				if (experiment == null)
				{
					return;
				}

				var vmExperiment = new VMExperiment(experiment);
				if (FilterExperiment(vmExperiment))
				{
					Children.Add(CreateChild(new VMExperiment(experiment)));
				}
			}
		}

		private void HandleExperimentDeleted(Guid guid)
		{
			if (ChildrenLoaded)
			{
				// Every child is assumed to be an experiment node; the child is removed before it
				// is disposed.
				VMDatabaseTreeItem child = Children.FirstOrDefault(c => ((VMDatabaseTreeItemExperiment)c).Experiment.GUID == guid);
				if (child != null)
				{
					Children.Remove(child);
					child.Dispose();
				}
			}
		}

		/// <summary>
		/// An experiment is hidden if it is ongoing while the browser hides ongoing ones, or has an
		/// unhandled type while those are hidden. For example, an ongoing experiment with
		/// ShowOngoingExperiments false returns false.
		/// </summary>
		private bool FilterExperiment(VMExperiment experiment)
		{
			if (experiment.IsOngoing && Browser.ShowOngoingExperiments == false
				|| experiment.IsUnhandledExperimentType && Browser.ShowUnhandledExperiments == false)
			{
				return false;
			}
			return true;
		}
	}

	public class VMDatabaseTreeItemExperiment : VMDatabaseTreeItem
    {
		private VMExperiment mExperiment;
		public VMExperiment Experiment
		{
			get { return mExperiment; }
			private set { SetProperty(ref mExperiment, value); }
		}

		public VMDatabaseTreeItemExperiment(VMDatabaseTree browser, VMDatabaseTreeItem parent, VMExperiment experiment, IUIServices uiServices, object ownerVM)
			: base(browser, parent, uiServices, ownerVM)
		{
			Experiment = experiment;
			mIsPopulated = false;

			Experiment.PropertyChanged += HandleExperimentPropertyChanged;
		}

		public override void Dispose()
		{
			base.Dispose();

			Experiment.PropertyChanged -= HandleExperimentPropertyChanged;
		}

		/// <summary>
		/// The handler moves to the new VMExperiment, so the replaced object no longer refers to
		/// this node.
		/// </summary>
		public override void Reload(VMBase content = null)
		{
			base.Reload(content);

			if (content is VMExperiment)
			{
				Experiment.PropertyChanged -= HandleExperimentPropertyChanged;
				Experiment = content as VMExperiment;
				Experiment.PropertyChanged += HandleExperimentPropertyChanged;
			}
		}

		public void Populate()
		{
			// Loads the experiment's details from storage; the parent calls this only while
			// IsPopulated is false.
			Experiment.LoadFromStorage();
			IsPopulated = true;
		}

		private void HandleExperimentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}
	}
}
