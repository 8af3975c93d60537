/*
 * Exercises the request handler end to end over loopback HTTP through the shared Server, writing
 * files where the handler reads them and checking bodies and headers. One test runs its own
 * WebServer on another port, which echoes ParseRequestData as JSON.
 */
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Syrario.LocalWebServer.Tests
{
    public class HttpTests
    {
        [Fact]
        public void StatusAnswersSuccess()
        {
            Assert.Equal("{\"Status\":\"success\",\"Message\":\"The local resource server is running\"}", Server.Get("/status"));
        }

        [Fact]
        public void RootServesIndexPage()
        {
            Assert.Contains("/getcertauth", Server.Get("/"));
        }

        [Fact]
        public void StaticFilesGetTheirContentType()
        {
            // Put writes under the path that LWS.MapPath resolves, where the handler reads static
            // files from.
            Server.Put("_css/site.css", "body {}");
            Server.Put("_img/logo.png", "png");
            WebClient client = new WebClient();
            Assert.Equal("body {}", Server.Get("/_css/site.css", client));
            Assert.Equal("text/css", client.ResponseHeaders["Content-Type"]);
            Assert.Equal("png", Server.Get("/_img/logo.png", client));
            Assert.Equal("image/png", client.ResponseHeaders["Content-Type"]);
            //Only the /_* folders are served, not the certificates' keys or the config beside them
            Server.Put("certs/server/device.key", "KEY");
            // A path outside the /_* folders comes back as an empty body, not as an error.
            Assert.Equal("", Server.Get("/certs/server/device.key"));
        }

        [Fact]
        public void TraversalIsAnsweredWithAnError()
        {
            // A three-dot segment is enough to be reported as traversal.
            Assert.Equal("{\"Status\":\"error\",\"Message\":\"Invalid URL: Attempted Traversal Detected\"}", Server.Get("/_css/.../lws.exe.config"));
        }

        [Fact]
        public void CertAuthIsDownloadedAsAttachment()
        {
            Server.Put("certs/ca/lanvero-root-ca.crt", "-----BEGIN CERTIFICATE-----");
            WebClient client = new WebClient();
            Assert.Equal("-----BEGIN CERTIFICATE-----", Server.Get("/getcertauth", client));
            Assert.Equal("attachment; filename=lanvero-root-ca.crt", client.ResponseHeaders["Content-Disposition"]);
        }

        [Fact]
        public void RequestDataJoinsJsonBodyAndQuery()
        {
            // Port 5391 keeps this echo server apart from the shared one on 5390.
            WebServer echo = new WebServer(r => new LwsResponse(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(LWS.ParseRequestData(r))), null), "http://127.0.0.1:5391/");
            echo.Run();
            try
            {
                // UploadString posts the JSON body. A key found in both the body and the query is
                // joined body first, giving COM3,COM4, and keys found only in the query are added.
                Assert.Equal("{\"port\":\"COM3,COM4\",\"cmd\":\"P\"}", new WebClient().UploadString("http://127.0.0.1:5391/scale?port=COM4&cmd=P", "{\"port\":\"COM3\"}"));
                // Query values are URL-decoded: a+b becomes a b, and QQ%3D%3D becomes QQ==.
                Assert.Equal("{\"printer\":\"a b\",\"content\":\"QQ==\"}", new WebClient().DownloadString("http://127.0.0.1:5391/printraw?printer=a+b&content=QQ%3D%3D"));
            }
            finally
            {
                // Stopping frees the port even when an assertion fails.
                echo.Stop();
            }
        }
    }
}
