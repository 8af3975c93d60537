/*
 * Sends a string to a named printer as one raw spooler job of a single page, using the ANSI
 * winspool entry points. SendStringToPrinter goes through open, start document, start page, write,
 * end page, end document and close. It ends each step only when that step's start succeeded, and
 * takes its result only from the write.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Syrario.LocalWebServer
{
    //Sends raw data to a printer through the Windows spooler
    public class RawPrinterHelper
    {
        /// <summary>
        /// Sequential ANSI layout matches the DOC_INFO_1 structure that StartDocPrinter reads at
        /// level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// ExactSpelling binds the A-suffixed ANSI exports by their exact names. A zero pd opens
        /// the printer with its default settings.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        //True only when every byte of the text was written to the printer
        public static bool SendStringToPrinter(string printerName, string text)
        {
            // Encoding.Default is the system ANSI code page on .NET Framework, so characters
            // outside that page are not sent as typed.
            byte[] bytes = Encoding.Default.GetBytes(text);
            int written = 0;
            bool success = false;
            IntPtr hPrinter;
            // RAW tells the spooler to pass the bytes to the printer unchanged. pOutputFile stays
            // null, so the job goes to the printer rather than to a file.
            DOCINFOA di = new DOCINFOA { pDocName = "LWS Raw Document", pDataType = "RAW" };

            if (OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // A short write counts as failure: for example, 10 bytes with 7 written
                        // returns false.
                        success = WritePrinter(hPrinter, bytes, bytes.Length, out written) && written == bytes.Length;
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                // The results of the End and Close calls are ignored and the last error is never
                // read here, so callers learn only true or false.
                ClosePrinter(hPrinter);
            }
            return success;
        }
    }
}
