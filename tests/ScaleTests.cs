/*
 * Queries the serial and scale endpoints of the shared test server against the configured ports,
 * including one slow port and one silent port. Also checks that unknown serial settings fall back
 * to defaults.
 */
using System.IO.Ports;
using Xunit;

namespace Syrario.LocalWebServer.Tests
{
    //Runs on the scale stand-ins of stubs/start.sh: /dev/ttyUSB0 answering 12.34 lb, /tmp/ttySLOW answering
    //5.25 kg after 1.5 s (more than a third of SerialPortCommandTimeout), /tmp/ttyQUIET answering nothing
    public class ScaleTests
    {
        [Fact]
        public void SerialPortsListsTheScale()
        {
            Assert.Contains("{\"Port\":\"/dev/ttyUSB0\"}", Server.Get("/serialports"));
        }

        [Fact]
        public void ScaleAnswersWeightAndUnit()
        {
            // With debug=true the raw reading is returned in Uom and Weight is -0.0001.
            Assert.Equal("{\"Weight\":12.34,\"Uom\":\"lb\"}", Server.Get("/scale?port=/dev/ttyUSB0"));
            Assert.Equal("{\"Weight\":-0.0001,\"Uom\":\"12.34 lb\"}", Server.Get("/scale?port=/dev/ttyUSB0&debug=true"));
            // The slow port must still return its reading.
            Assert.Equal("{\"Weight\":5.25,\"Uom\":\"kg\"}", Server.Get("/scale?port=/tmp/ttySLOW"));
        }

        [Fact]
        public void ScaleErrors()
        {
            // A port that does not exist gives an error status.
            Assert.StartsWith("{\"Status\":\"error\"", Server.Get("/scale?port=/dev/ttyUSB9"));
            // A port that stays silent reports that no data came back.
            Assert.StartsWith("{\"Status\":\"error\",\"Message\":\"The scale returned no data.", Server.Get("/scale?port=/tmp/ttyQUIET"));
        }

        [Fact]
        public void UnknownSerialSettingsFallBack()
        {
            Assert.Equal(Parity.Even, LWS.GetParity("Even"));
            // Unknown names fall back to Parity.None, Handshake.None and StopBits.One.
            Assert.Equal(Parity.None, LWS.GetParity("Bogus"));
            Assert.Equal(Handshake.None, LWS.GetHandshake("Bogus"));
            Assert.Equal(StopBits.One, LWS.GetStopBits("Bogus"));
        }
    }
}
