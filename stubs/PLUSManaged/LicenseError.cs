// Stand-in for com.softwarekey.Client.Licensing.LicenseError (SoftwareKey licensing client): an error
// number, the web service's own result number and a text.
using System;

namespace com.softwarekey.Client.Licensing
{
    public class LicenseError
    {
        public LicenseError(int errorNumber) : this(errorNumber, 0, null)
        {
        }

        public LicenseError(int errorNumber, Exception exception) : this(errorNumber, 0, exception?.Message)
        {
        }

        public LicenseError(int errorNumber, int extendedErrorNumber, string errorString)
        {
            ErrorNumber = errorNumber;
            ExtendedErrorNumber = extendedErrorNumber;
            ErrorString = errorString ?? MessageFor(errorNumber);
        }

        public int ErrorNumber { get; }

        public int ExtendedErrorNumber { get; }

        public string ErrorString { get; }

        public static string GetWebServiceErrorMessage(int resultCode)
        {
            return "The licence server returned result code " + resultCode + ".";
        }

        public override string ToString()
        {
            return "Error " + ErrorNumber + (ExtendedErrorNumber != 0 ? " (" + ExtendedErrorNumber + ")" : "") + ": " + ErrorString;
        }

        private static string MessageFor(int errorNumber)
        {
            switch (errorNumber)
            {
                case 0: return "No error.";
                case License.ErrorServerNotAvailable: return "The licence server is not available.";
                case License.ErrorLicenseFileNotFound: return "The licence file was not found.";
                case License.ErrorLicenseNotVerified: return "The licence could not be verified.";
                case License.ErrorLicenseExpired: return "The licence has expired.";
                default: return "Licensing error " + errorNumber + ".";
            }
        }
    }
}
