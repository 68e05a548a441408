namespace RENRIVAN.HstudioNG.Services {
	using System.Collections;
	using System.Threading.Tasks;

	//
	// responsible for showing UI pages for analyses
	//
	public interface IAnalysisPages {
		IEnumerable Active { get; }

		/// <summary>
		/// Unlike IAssayPages.Show this can be awaited. View models are passed as object.
		/// </summary>
		Task Show (object analysisVM);

		void Close (object vm);
	}
}
