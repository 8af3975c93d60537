using System;
using System.Linq;
using System.Text;

namespace Syrario.LocalWebServer
{
    //Class used to return content & content-type to caller from the webserver (contents not as string because we may return binary content and file download flag if we need to set file download HTTP Headers
    public class LwsResponse
    {
        public byte[] Contents { set; get; }
        public String ContentType { get; set; }
        public Boolean FileDownload { get; set; }
        public String FileName { get; set; }

        public LwsResponse()
        {
            // Empty rather than null, so callers can test Contents.Length without a null check.
            this.Contents = Encoding.UTF8.GetBytes("");
            this.ContentType = "text/html";
            this.FileDownload = false;
            this.FileName = null;
        }

        public LwsResponse(byte[] content, string contentType, Boolean setAsFile = false, string fileName = null)
        {
            // Null content becomes an empty array and a null type becomes text/html. An empty type
            // string is kept as it is.
            this.Contents = content ?? Encoding.UTF8.GetBytes("");
            this.ContentType = contentType ?? "text/html";
            this.FileDownload = setAsFile;
            this.FileName = fileName;
        }

    }
}
