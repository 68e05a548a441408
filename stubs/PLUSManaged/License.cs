// Stand-in for com.softwarekey.Client.Licensing.License (SoftwareKey licensing client), the base of a
// product's licence. The real client reads and verifies signed licence files and talks to a licence
// server. This stand-in has no server and no key to verify a file with, so it always refuses: no
// licence file loads, every online request finds no server and every manual response is rejected.
// Request texts for the manual exchange are built from the installation's own values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using com.softwarekey.Client.WebService.XmlActivationService;
using com.softwarekey.Client.WebService.XmlLicenseFileService;

namespace com.softwarekey.Client.Licensing
{
    public class License
    {
        public const int ErrorNone = 0;
        public const int ErrorServerNotAvailable = 9101;
        public const int ErrorLicenseFileNotFound = 9200;
        public const int ErrorLicenseNotVerified = 9202;
        public const int ErrorLicenseExpired = 9203;

        private readonly List<SystemIdentifierAlgorithm> mAlgorithms;
        private readonly string mProductVersion;
        private string mSessionCode = NewSessionCode();

        /// <summary>
        /// The key and both file flags are ignored in this stub, since no licence file is ever read
        /// here; the real client uses them to decrypt and verify licence files.
        /// </summary>
        public License(string encryptionKey, bool signedFile, bool encryptedFile, int productID, string productVersion, List<SystemIdentifierAlgorithm> algorithms)
        {
            ThisProductID = productID;
            mProductVersion = productVersion;
            mAlgorithms = algorithms ?? new List<SystemIdentifierAlgorithm>();
        }

        public LicenseError LastError { get; protected set; } = new LicenseError(ErrorNone);

        public int ThisProductID { get; }

        public int ProductID { get; private set; }

        public int LicenseID { get; private set; }

        public ProductOption ProductOption { get; } = new ProductOption();

        public Customer Customer { get; } = new Customer();

        public DateTime EffectiveEndDate { get; private set; }

        public DateTime SignatureDate { get; private set; }

        public int TriggerCode { get; private set; }

        public string LicenseCustomData { get; private set; } = string.Empty;

        public List<SystemIdentifier> AuthorizedIdentifiers { get; } = new List<SystemIdentifier>();

        public List<SystemIdentifier> CurrentIdentifiers => mAlgorithms.SelectMany(a => a.GetIdentifiers()).ToList();

        /// <summary>
        /// A missing file gives ErrorLicenseFileNotFound; any other file cannot be verified here.
        /// </summary>
        public bool LoadFile(string path)
        {
            if (!File.Exists(path))
            {
                LastError = new LicenseError(ErrorLicenseFileNotFound);
                return false;
            }
            LastError = new LicenseError(ErrorLicenseNotVerified);
            return false;
        }

        public void ResetSessionCode()
        {
            mSessionCode = NewSessionCode();
        }

        /// <summary>
        /// The password is ignored and left out of the request here, while the real client includes
        /// it in the activation request.
        /// </summary>
        public string GetActivationInstallationLicenseFileRequest(int licenseID, string password)
        {
            return BuildRequest("ActivateInstallationLicenseFile", new XElement("LicenseID", licenseID));
        }

        public string GetLicenseRefreshRequest()
        {
            return BuildRequest("GetLicenseFile", new XElement("LicenseID", LicenseID));
        }

        public string GetDeactivateInstallationRequest()
        {
            return BuildRequest("DeactivateInstallation", new XElement("LicenseID", LicenseID));
        }

        /// <summary>
        /// No request is sent and licenseFileContent is left as passed, so this call, like the two
        /// below it, fails with ErrorServerNotAvailable; the real client calls the given web
        /// service.
        /// </summary>
        public bool ActivateInstallationLicenseFile(int licenseID, string password, XmlActivationService service, ref string licenseFileContent)
        {
            return NoServer();
        }

        public bool DeactivateInstallation(XmlActivationService service)
        {
            return NoServer();
        }

        public bool RefreshLicense(XmlLicenseFileService service, ref string licenseFileContent)
        {
            return NoServer();
        }

        public bool ProcessActivateInstallationLicenseFileResponse(string response, ref string licenseFileContent)
        {
            return RejectResponse();
        }

        public bool ProcessDeactivateInstallationResponse(string response)
        {
            return RejectResponse();
        }

        public bool ProcessLicenseRefreshResponse(string response, ref string licenseFileContent)
        {
            return RejectResponse();
        }

        private bool NoServer()
        {
            LastError = new LicenseError(ErrorServerNotAvailable);
            return false;
        }

        private bool RejectResponse()
        {
            LastError = new LicenseError(ErrorLicenseNotVerified, 0, "The response could not be verified.");
            return false;
        }

        private string BuildRequest(string name, XElement licenseID)
        {
            return new XElement(name,
                licenseID,
                new XElement("ProductID", ThisProductID),
                new XElement("ProductVersion", mProductVersion),
                new XElement("SessionCode", mSessionCode),
                new XElement("InstallationIdentifiers", CurrentIdentifiers.Select(i => new XElement(i.Type, i.Value)))).ToString();
        }

        private static string NewSessionCode()
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    public class ProductOption
    {
        public string OptionName { get; internal set; } = string.Empty;
    }

    public class Customer
    {
        public string FirstName { get; internal set; } = string.Empty;

        public string LastName { get; internal set; } = string.Empty;

        public string CompanyName { get; internal set; } = string.Empty;
    }
}
