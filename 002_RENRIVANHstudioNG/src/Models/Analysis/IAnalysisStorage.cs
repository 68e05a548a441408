namespace RENRIVAN.HstudioNG.Models.Analysis {
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.Xml.Serialization;

	using RENRIVAN.Common;
	using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
	using RENRIVAN.HstudioNG.Models.Applications;
	using RENRIVAN.HstudioNG.Models.Assay;
	using RENRIVAN.HstudioNG.Models.Coloring;
	using RENRIVAN.HstudioNG.Models.Experiments;
	using RENRIVAN.ImageDatabase;
	using RENRIVAN.Reconstruction;

	/// <summary>
	/// Each storage is one stored result. Description says what it is, and Directory addresses its
	/// data in the image database.
	/// </summary>
	public interface IAnalysisStorage {
		IAnalysisDescription Description { get; }
		ImageDB.IDBDirectoryStorage Directory { get; }

		void SaveDescription ();
		void LoadDescription ();
	}

	/// <summary>
	/// This enumerates the stored results. NewStorage and DeleteStorage are the only members that
	/// add or remove entries.
	/// </summary>
	public interface IAnalysisStorages : IEnumerable<IAnalysisStorage> {
		IAnalysisStorage NewStorage ();

		void DeleteStorage (IAnalysisStorage storage);
	}

	/// <summary>
	/// Provides a list of IAnalysisStore addresses. No complete analysis objects are loaded
	/// immediately, this interface implementation handles file storage.
	/// </summary>
	public interface IAnalysisStore {
		//
		// list of analyses at that address
		//
		ReadOnlyObservableCollection<AnalysisDocument> Analyses { get; }

		/// <summary>
		/// The token lets a long reload of the full list be cancelled.
		/// </summary>
		void LoadList (System.Threading.CancellationToken cancel); // reload full list

		void Add (AnalysisDocument analysis);

		void Remove (AnalysisDocument analysis);

		AnalysisDocument NewDocument ();
	}

}
