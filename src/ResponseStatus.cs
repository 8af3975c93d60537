namespace Syrario.LocalWebServer
{
    //Status and message returned as JSON for status and error responses
    public class ResponseStatus
    {
        public string Status { get; set; }
        public string Message { get; set; }

        public ResponseStatus(string status, string message)
        {
            this.Status = status;
            this.Message = message;
        }
    }
}
