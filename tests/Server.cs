using System.IO;
using System.Net;

namespace Syrario.LocalWebServer.Tests
{
    //The program's own WebServer with LWS.SendResponse on a loopback port, started once
    static class Server
    {
        public const string Prefix = "http://127.0.0.1:5390/";
        static readonly WebServer ws = Start();

        static WebServer Start()
        {
            WebServer server = new WebServer(LWS.SendResponse, Prefix);
            server.Run();
            return server;
        }

        public static string Get(string path, WebClient client = null)
        {
            return (client ?? new WebClient()).DownloadString(Prefix + path.TrimStart('/'));
        }

        //Writes a file where LWS.MapPath serves it from
        public static void Put(string path, string contents)
        {
            string file = LWS.MapPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, contents);
        }
    }
}
