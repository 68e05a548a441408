using System.IO;
using System.Net;

namespace RENRIVAN.HstudioNG.Models.Licensing
{
    /// <summary>
    /// An HTML page holding a manual licence request, to be carried to a computer with Internet
    /// access.
    /// </summary>
    internal sealed class ManualRequestFile
    {
        private readonly string mRequest;
        private readonly string mPath;

        public ManualRequestFile(string request, string path)
        {
            mRequest = request;
            mPath = path;
        }

        public void Save()
        {
            File.WriteAllText(mPath,
                "<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"><title>License request</title></head><body>\r\n" +
                "<p>Submit this request to the license server and save the response file.</p>\r\n" +
                "<textarea name=\"request\" rows=\"20\" cols=\"100\" readonly>" + WebUtility.HtmlEncode(mRequest) + "</textarea>\r\n" +
                "</body></html>\r\n");
        }
    }
}
