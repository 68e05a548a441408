/*
 * Builds the XML activation and licence-file web service clients, each given the URL held in
 * ConnectionInformation at the moment it is created, so that URL has to be set before a Create
 * method is called.
 */
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.WebService;
using com.softwarekey.Client.WebService.XmlActivationService;
using com.softwarekey.Client.WebService.XmlLicenseFileService;

namespace RENRIVAN.HstudioNG.Models.Licensing
{
    /// <summary>
    /// Creates the licence server's web service objects. LastError tells why a creation failed.
    /// </summary>
    internal sealed class WebServiceHelper
    {
        public WebServiceConnection ConnectionInformation { get; } = new WebServiceConnection();

        /// <summary>
        /// Starts as LicenseError(0), and the Create methods here do not change it.
        /// </summary>
        public LicenseError LastError { get; private set; } = new LicenseError(0);

        public XmlActivationService CreateXmlActivationServiceObject()
        {
            return new XmlActivationService { Url = ConnectionInformation.Url };
        }

        public XmlLicenseFileService CreateXmlLicenseFileServiceObject()
        {
            return new XmlLicenseFileService { Url = ConnectionInformation.Url };
        }
    }
}
