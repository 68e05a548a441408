namespace RENRIVAN.Capture.Reconstruction {

	using RENRIVAN.Reconstruction;

	/// <summary>
	/// Provides access to reconstructor objects for background reconstruction
	/// </summary>
	public interface IReconstructionFactory {
		/// <summary>
		/// Takes no arguments, so any setup happens on the returned reconstructor.
		/// </summary>
		HolographicReconstructor NewReconstructor ();
	}
}
