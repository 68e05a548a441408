/*
 * Creates new analysis documents through one parameterless factory method.
 */
namespace RENRIVAN.HstudioNG.Models.Analysis {

	public interface IAnalysisDocumentFactory {
		AnalysisDocument NewDocument ();
	}
}
