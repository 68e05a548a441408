/*
 * Licence states of an imaging application, from Unknown through to Licensed.
 */
namespace RENRIVAN.HstudioNG.Models.Applications {

	public enum AppLicenceStatus {
		Unknown,
		NotActivated,
		NotLicensed,
		LicenceExpired,
		Licensed
	}
}
