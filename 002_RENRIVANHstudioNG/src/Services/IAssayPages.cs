/*
 * Tracks active assay pages and shows or closes them by view model.
 */
namespace RENRIVAN.HstudioNG.Services {
	using System.Collections;

	public interface IAssayPages {
		IEnumerable Active { get; }

		void Show (object assayVM);

		void Close (object assayVM);
	}
}
