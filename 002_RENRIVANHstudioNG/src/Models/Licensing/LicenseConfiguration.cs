using System.Collections.Generic;
using System.Reflection;
using com.softwarekey.Client.Licensing;

namespace RENRIVAN.HstudioNG.Models.Licensing
{
    /// <summary>
    /// Process-wide licensing settings. LicenseManager sets LicenseFilePath before the first licence
    /// object is made.
    /// </summary>
    internal static class LicenseConfiguration
    {
        public static string LicenseFilePath { get; set; }

        /// <summary>
        /// The product's key and ID are not part of the source, and none is made here: without them
        /// no licence file can be read.
        /// </summary>
        public static readonly string EncryptionKey = string.Empty;

        public static readonly int ThisProductID = 0;

        public static readonly string ThisProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static readonly List<SystemIdentifierAlgorithm> SystemIdentifierAlgorithms = new List<SystemIdentifierAlgorithm>
        {
            new NicIdentifierAlgorithm()
        };

        /// <summary>
        /// Refresh frequencies in days. An online refresh is attempted when the signature is older
        /// than the attempt frequency, and required when it is older than the require frequency.
        /// </summary>
        public static readonly bool RefreshLicenseAlwaysRequired = false;

        public static readonly int RefreshLicenseAttemptFrequency = 7;

        public static readonly int RefreshLicenseRequireFrequency = 30;
    }
}
