/*
 * Drives the printer endpoints of the shared test server and checks what reaches the raw queue's
 * output file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Syrario.LocalWebServer.Tests
{
    //Runs on the printer stand-in of stubs/start.sh: raw queue lws-printer appending to /tmp/lws-printer.out
    public class PrinterTests
    {
        [Fact]
        public void PrintersListsTheQueueAsDefaultAndInstalled()
        {
            // The single queue is both the default printer and the only installed one.
            Assert.Equal("{\"DefaultPrinter\":\"lws-printer\", \"InstalledPrinters\":[{\"Printer\":\"lws-printer\"}]}", Server.Get("/printers"));
        }

        [Fact]
        public void PrintRawSendsDecodedTextToThePrinter()
        {
            // A GUID keeps the text unique, because the output file is appended to across runs.
            string text = "label " + Guid.NewGuid();
            // Only the '=' padding is escaped, so the query keeps it as part of the value.
            string content = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace("=", "%3D");
            Assert.Equal("{\"Status\":\"success\",\"Message\":\"Successfully sent job to printer lws-printer\"}", Server.Get("/printraw?printer=lws-printer&content=" + content));
            // Printing is asynchronous, so this polls up to 100 times at 200 ms intervals, about
            // 20 seconds.
            for (int i = 0; i < 100 && !File.ReadAllText("/tmp/lws-printer.out").Contains(text); i++)
            {
                Thread.Sleep(200);
            }
            Assert.Contains(text, File.ReadAllText("/tmp/lws-printer.out"));
        }

        [Fact]
        public void PrintRawErrors()
        {
            // Missing content and an unknown printer each give their own error JSON.
            Assert.Equal("{\"Status\":\"error\",\"Message\":\"No file information was received\"}", Server.Get("/printraw?printer=lws-printer"));
            Assert.Equal("{\"Status\":\"error\",\"Message\":\"Error sending job to printer\"}", Server.Get("/printraw?printer=no-such-printer&content=QQ%3D%3D"));
        }
    }
}
