/*
 * Holds the shared state and helpers for database repair operations, leaving Validate and Repair
 * to subclasses. Setting ExperimentFilePath also sets DatabaseFolderPath to the folder two levels
 * above the experiment file's folder, and it resets CanRepair. Subclasses open Database and store
 * the returned handle, which Dispose passes back to Close. LoadExperimentData reads the experiment
 * GUID from the XML file and loads its storage from Database.
 */
using RENRIVAN.ImageDatabase;
using System;
using System.IO;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using System.Xml;
using RENRIVAN.Common.Xml;
#pragma warning disable 162, 169, 219, 414

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
	/// <summary>
	/// Is a class for rapairing an HStudio database
	/// </summary>
	public abstract class DatabaseRepairer : NotifyPropertyBase, IDatabaseRepairer, IDisposable
	{
		protected Experiment mExperiment;
		protected ExperimentStorage mExperimentStorage;
		/// <summary>
		/// Set by subclasses when they open Database; Dispose closes the database with this handle.
		/// </summary>
		protected int mRepairDatabaseHandle;
		protected RENRIVAN.HstudioNG.Models.Legacy.ModelDatabaseLister cge;

		private ImageDB mDatabase;
		public ImageDB Database
		{
			get
			{
				return mDatabase;
			}

			set
			{
				// The lister is rebuilt only when SetProperty reports that the database changed.
				if(SetProperty(ref mDatabase, value))
    				cge = ModelDatabaseLister.ListerForDatabase(Database);
			}
		}

		private string mExperimentFilePath = null;
		public string ExperimentFilePath
		{
			get
			{
				return mExperimentFilePath;
			}
			set
			{
				// A null or blank path, or the current path in different letter case, leaves the
				// state unchanged and raises no notifications.
				if (!string.IsNullOrWhiteSpace(value) && !value.Equals(mExperimentFilePath, StringComparison.CurrentCultureIgnoreCase))
				{
					mExperimentFilePath = value;
					DatabaseFolderPath = GetDatabaseFolder(mExperimentFilePath);
					// A new experiment invalidates any earlier validation, so a repair must be
					// preceded by another Validate.
					CanRepair = false;
					NotifyPropertyChanged();
					NotifyPropertyChanged(nameof(CanValidate));
				}
			}
		}

		private string mDatabaseFolderPath = null;
		public string DatabaseFolderPath
		{
			get
			{
				return mDatabaseFolderPath;
			}
			set
			{
				if (!string.IsNullOrWhiteSpace(value) && !value.Equals(mDatabaseFolderPath, StringComparison.CurrentCultureIgnoreCase))
				{
					mDatabaseFolderPath = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged(nameof(CanValidate));
				}
			}
		}

		public bool CanValidate
		{
			get
			{
				// The setters never store blank values, so this is true once both paths have been
				// set.
				return this.ExperimentFilePath != null && this.ExperimentFilePath != "" && this.DatabaseFolderPath != null && this.DatabaseFolderPath != "";
			}
		}

		private bool mCanRepair = false;
		public bool CanRepair
		{
			get
			{
				return mCanRepair;
			}
			set
			{
				SetProperty(ref mCanRepair, value);
			}
		}

		public abstract bool Repair(CancellationToken cancel, IProgress<ProgressToken> progress);
		public abstract bool Validate(CancellationToken cancel, IProgress<ProgressToken> progress);

		public void Dispose()
		{
			// A database that is not online is left as is.
			if (Database != null && Database.IsOnline)
			{
				Database.Close(mRepairDatabaseHandle);
			}
		}

		protected bool LoadExperimentData()
		{
			try
			{
				Guid guid = ReadGuid(ExperimentFilePath);
				// A file without a GUID still returns true, but no storage is loaded and earlier
				// fields are kept.
				if (guid != Guid.Empty)
				{
					mExperiment = new Experiment(guid, null);
					mExperimentStorage = new ExperimentStorage(mExperiment);
					mExperimentStorage.SetDatabase(Database);
					mExperimentStorage.Open();
					mExperimentStorage.Load();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("The guid could not been read. Is this a valid experiment file? (not experiments.xml). " + ex.Message);
				return false;
			}

			return true;
		}

		private Guid ReadGuid(string filePath)
		{
			using (XmlReader reader = XmlReader.Create(filePath))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(reader);
				// The GUID attribute is read from the root element named Experiment; a missing
				// attribute yields Guid.Empty.
				Guid? guid = doc.SelectSingleNode("Experiment").GetAttributeGuid("GUID");
				return guid.HasValue ? guid.Value : Guid.Empty;
			}
		}

		private string GetDatabaseFolder(string experimentFilePath)
		{
			DirectoryInfo expFolder = Directory.GetParent(experimentFilePath);
			// For a file at D:\Data\Experiments\E1\e.xml the parent is E1, so the result is
			// D:\Data.
			return expFolder.Parent.Parent.FullName;
		}
	}
}
