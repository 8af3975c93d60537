namespace Syrario.LocalWebServer
{
    //Weight and unit of measure read from a scale, returned as JSON
    public class ScaleData
    {
        public decimal Weight { get; set; }
        public string Uom { get; set; }
    }
}
