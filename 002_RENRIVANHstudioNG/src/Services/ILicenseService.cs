/*
 * Defines licence error codes, licence states, an error result and a request object, plus a
 * service that reports licence details and hands out requests for activation, return and refresh.
 * Each request can be processed online or through a manual request and response exchange, and
 * either route yields an ILicenseError.
 */
namespace RENRIVAN.HstudioNG.Services {

	using System;
	using System.ComponentModel;

	/// <summary>
	/// None is the zero value, so a default LicenseErrors means no error.
	/// </summary>
	public enum LicenseErrors {
		None,
		RequestFailed,
		InvalidAtRefresh,
		ServerNotAvailable,
		InvalidCredentials,
		NoRemainingActivations,
		ManualResponseFileError
	}

	public enum LicenseStatuses {
		NotInitialized,
		NotActivated,
		Invalid,
		Expired,
		Activated
	}

	public interface ILicenseError {
		LicenseErrors Error { get; }
		string Message { get; }
	}

	public interface ILicenseRequest {
		ILicenseError ProcessOnline ();
		ILicenseError ProcessManualResponse (string response);
		string GetManualRequest ();
		void SaveManualRequestHtmlFile (string path);
	}

	public interface ILicenseService : INotifyPropertyChanged {
		LicenseStatuses LicenseStatus { get; }

		string LicenseID { get; }
		string LicenseOption { get; }
		bool IsTimeLimited { get; }
		string LicensedTo { get; }
		DateTime ExpiresAt { get; }
		DateTime LastRefresh { get; }

		bool LicenseServerAvailable { get; }

		ILicenseRequest Activate (string licenseID, string password);
		ILicenseRequest ReturnLicense ();
		ILicenseRequest RefreshLicense ();

	}
}
