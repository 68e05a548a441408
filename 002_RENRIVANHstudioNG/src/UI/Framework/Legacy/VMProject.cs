using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy
{
	/// <summary>
	/// View model for a project (v1.0). This is a flat container and its groups contain the tree structure of the project. 
	/// 
	/// Note that this view model is structured mirror the model in that it has a Model as well as the ability to load groups
	/// into it.
	/// </summary>
	public class VMProject : VMBase
	{
		private VMImageDB mDatabase;
		private bool mDatabaseCreated = false;

		public ModelProject Model { get; private set; }

		public VMImageDB Database
		{
			get
			{
				// Only a project built without a database creates its own here. mDatabaseCreated
				// records that it owns this instance.
				if ( mDatabase == null )
				{
					mDatabase = new VMImageDB(Model.Database);
					mDatabaseCreated = true;
				}
				return mDatabase;
			}
		}

		public int ID => Model.ID;

		public string Name
		{
			get => Model.Name;
			set
			{
				// Rename is called only when the name actually changes.
				if ( value != Model.Name )
					Model.Rename( value );
			}
		}

		/// <summary>
		/// "g" is the short date and short time in the current culture.
		/// </summary>
		public string DateTime => Model.CreateDateTime.ToString("g");

		/// <summary>
		/// Guid.Empty means the project is not linked to an experiment.
		/// </summary>
		public bool IsExperimentData => Model.ExperimentGuid != Guid.Empty;

		#region Construction


		public VMProject( ModelProject model )
		{
			Model = model;
			Model.Updated += HandleModelUpdated;
		}

		public VMProject( ModelProject model, VMImageDB database )
		{
			Model = model;
			mDatabase = database;
			Model.Updated += HandleModelUpdated;
		}

		public new void Dispose()
		{
			// Dispose releases the database only when this project created it, never one passed
			// into the constructor.
			if ( mDatabaseCreated && mDatabase != null )
				mDatabase.Dispose();

			Model.Updated -= HandleModelUpdated;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Returns the project's groups (in order of creation time)
		/// </summary>
		public List<VMGroup> GetGroups()
		{
			List<VMGroup> groups = new List<VMGroup>();
			foreach ( var mode in Model.GetGroups().OrderBy( g => g.CreateDateTime ) )
				groups.Add( new VMGroup( mode, this ) );
			return groups;
		}

		#endregion

		#region Private Methods

		private void HandleModelUpdated()
		{
			NotifyPropertyChanged( nameof( Name ) );
			NotifyPropertyChanged( nameof( DateTime ) );
			NotifyPropertyChanged( nameof( IsExperimentData ) );
		}


		#endregion
	}
}
