using System.ServiceProcess;

namespace Syrario.LocalWebServer
{
    static class Program
    {
        //The main entry point: hand the service to the service manager
        static void Main()
        {
            ServiceBase.Run(new LWS());
        }
    }
}
