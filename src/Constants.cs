namespace Syrario.LocalWebServer
{
    public static class Constants
    {
        //Event source of the service, also the name of its own event log
        public const string EventSourceName = "LWS";
    }
}
