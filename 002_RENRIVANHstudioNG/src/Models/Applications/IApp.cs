namespace RENRIVAN.HstudioNG.Models.Applications {

	using System.Collections.Generic;
	using System.ComponentModel;

	using RENRIVAN.HstudioNG.Models.Analysis;

	/// <summary>
	/// An Imaging Application bundles an assay - where pictures are taken - and an analysis -
	/// data is derived from the images - into one coherent package.
	/// </summary>
	public interface IApp : INotifyPropertyChanged {
		string Name { get; }

		/// <summary>
		/// One app can bundle several assays and analyses, so both are sequences.
		/// </summary>
		IEnumerable<IAssayInfo> Assays { get; }
		IEnumerable<IAnalysisInfo> Analyses { get; }

		/// <summary>
		/// IApp raises PropertyChanged, so bindings can follow changes to LicenseStatus.
		/// </summary>
		AppLicenceStatus LicenseStatus { get; }
	}
}
