// Stand-in for the web service proxies of the SoftwareKey licensing client. There is no licence
// server: the proxies only hold their address, and a test request always finds no server.
namespace com.softwarekey.Client.WebService
{
    public class WebServiceConnection
    {
        public string Url { get; set; }

        public bool RunTestRequest()
        {
            return false;
        }
    }
}

namespace com.softwarekey.Client.WebService.XmlActivationService
{
    public class XmlActivationService
    {
        public string Url { get; set; }
    }
}

namespace com.softwarekey.Client.WebService.XmlLicenseFileService
{
    public class XmlLicenseFileService
    {
        public string Url { get; set; }
    }
}
