/*
 * Runs as a Windows service that hosts an HTTPS listener and answers local requests for static
 * files, the root CA certificate, raw printing, printer and serial port lists, scale readings and
 * a status check. The constructor prepares the event log source and builds the WebServer with
 * SendResponse as its handler. OnStart must run before requests are served: it makes sure a server
 * certificate exists (running generate-cert.bat if needed), installs it into the personal store,
 * binds it to the configured port and then runs the listener. OnStop stops the listener.
 * SendResponse routes each request on the first path segment of its lowercased URL and turns any
 * exception into a JSON error body. Static helpers parse query and body data, map URL paths into
 * the program directory and convert serial settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using D = System.Diagnostics;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Drawing.Printing;

namespace Syrario.LocalWebServer
{
    /// <summary>
    /// Windows service wrapper. The WebServer it builds calls the static SendResponse for every
    /// request, so request handling shares no instance state with the service.
    /// </summary>
    public class LWS : ServiceBase
    {
        /// <summary>
        /// Created in the constructor, started by OnStart and stopped by OnStop, so construction
        /// must come before either call.
        /// </summary>
        private WebServer ws;

        public LWS()
        {
            // Stops ServiceBase from writing its own start and stop entries; the service writes
            // them itself under its own event source.
            AutoLog = false;

            //Create new EventLog Source (if it doesn't exist) for service logging
            string oldlog = D.EventLog.LogNameFromSourceName(Constants.EventSourceName, Environment.MachineName);

            //Log EventSource typically will get bound to Application Log. If it's not, we need to regenerate it.
            if (!string.IsNullOrEmpty(oldlog) && oldlog != Constants.EventSourceName)
            {
                // If the source is registered to a log other than one named after the source, it
                // is deleted here so that SourceExists below returns false and the source is
                // recreated under its own log.
                D.EventLog.DeleteEventSource(Constants.EventSourceName, Environment.MachineName);
            }

            //Regenerate Event Source
            if (!D.EventLog.SourceExists(Constants.EventSourceName))
            {
                // Source name and log name are the same, so entries go to a custom log named after
                // the source rather than to the Application log.
                D.EventSourceCreationData eventSource = new D.EventSourceCreationData(Constants.EventSourceName, Constants.EventSourceName);
                D.EventLog.CreateEventSource(eventSource);
            }

            //Create web server instance for HTTPS requests
            String httpsUrl = "https://" + ConfigurationManager.AppSettings["FQDN"] + ":" + ConfigurationManager.AppSettings["HttpsPortNumber"] + "/";
            this.ws = new WebServer(SendResponse, httpsUrl);
            // Sets ServiceName after the web server is built.
            InitializeComponent();
        }

        //When the service is started, add certificate, start the webserver thread
        protected override void OnStart(string[] args)
        {
            //Log service start
            D.EventLog.WriteEntry(Constants.EventSourceName, "Starting service...", D.EventLogEntryType.Information);
            // Stays true when device.pfx already exists, so an existing certificate is installed
            // and bound without regenerating it.
            bool canInstallCert = true;

            //Generate SSL certificate
            string server_cert_path = MapPath("certs\\server\\device.pfx");
            // Generation is attempted only when the pfx file is missing.
            if (!File.Exists(server_cert_path))
            {
                D.EventLog.WriteEntry(Constants.EventSourceName, "Generating SSL certificate...", D.EventLogEntryType.Information);
                if (GenerateCert())
                {
                    // GenerateCert returning true only means the script ran without an exception,
                    // so the file is checked again before it is used.
                    canInstallCert = File.Exists(server_cert_path);
                }
                else
                {
                    canInstallCert = false;
                    D.EventLog.WriteEntry(Constants.EventSourceName, "Server SSL certificate could not be generated. Certificate must be manually created using generate-cert.bat", D.EventLogEntryType.Warning);
                }
            }

            //Install SSL certificate and configure to listen on configured port
            if (canInstallCert)
            {
                // The certificate is installed into the personal store only when it is not already
                // there, so restarts do not add duplicates.
                CertificateInfo cert = new CertificateInfo(server_cert_path);
                if (!cert.IsInstalled(StoreName.My))
                {
                    D.EventLog.WriteEntry(Constants.EventSourceName, "Installing server SSL certificate", D.EventLogEntryType.Information);
                    cert.Install(StoreName.My);
                }
                //Try to reconfigure SSL cert to HTTPS Port specified in config
                try
                {
                    D.EventLog.WriteEntry(Constants.EventSourceName, "Binding SSL certificate to port " + ConfigurationManager.AppSettings["HttpsPortNumber"], D.EventLogEntryType.Information);
                    // A missing or non-numeric HttpsPortNumber makes int.Parse throw; that
                    // exception is caught below like a binding failure.
                    cert.BindToPort(int.Parse(ConfigurationManager.AppSettings["HttpsPortNumber"]));
                }
                catch (Exception certex)
                {
                    // A binding failure is logged but does not stop startup; the listener is still
                    // run below.
                    D.EventLog.WriteEntry(Constants.EventSourceName, "Error binding SSL certificate to port: " + certex.Message, D.EventLogEntryType.Error);
                }
            }

            //Start listening for HTTPS connections
            this.ws.Run();

            //Alert us that local webserver is running
            if (Environment.UserInteractive && D.Debugger.IsAttached)
                Console.WriteLine("Daldatec Local Resource Server. Press a key to quit.");
        }

        /// <summary>
        /// Stops the listener before logging, so no request is handled after the "stopped" entry is
        /// written.
        /// </summary>
        protected override void OnStop()
        {
            //Stop listening for incoming connections
            this.ws.Stop();
            D.EventLog.WriteEntry(Constants.EventSourceName, "Service stopped...", D.EventLogEntryType.Information);
        }

        /// <summary>
        /// Server functions below
        /// </summary>

        //Process HTTP request and send a response        
        public static LwsResponse SendResponse(HttpListenerRequest request)
        {
            //Define response
            LwsResponse response = new LwsResponse();

            // Read in seconds (it feeds AddSeconds in the scale branch). It is parsed before the
            // try block, so a missing or non-numeric setting escapes SendResponse instead of
            // becoming a JSON error.
            int requestTimeout = Int32.Parse(ConfigurationManager.AppSettings["RequestTimeout"]);

            // One serializer serves the printers, serial ports and scale branches.
            JavaScriptSerializer jss = new JavaScriptSerializer();

            // Filled only by the printers branch; serialPorts below is filled only by the
            // serialports branch.
            List<object> installedPrinters = new List<object>();
            List<object> serialPorts = new List<object>();

            // JSON text assembled by hand in the printers and serialports branches.
            string data = "";
            // Writes to the service's own log and source; it is disposed after the try/catch on
            // both the success and error paths.
            D.EventLog el = new D.EventLog(Constants.EventSourceName, Environment.MachineName, Constants.EventSourceName);

            try
            {
                // Body and query values merged into one dictionary. It can be null when the body
                // yields nothing and there is no query, which is why later lookups go through null
                // checks or GetRequestValue.
                Dictionary<string, string> requestData = ParseRequestData(request);

                // Lowercasing makes both route names and file paths case-insensitive, for example
                // "/STATUS" matches "status".
                string url = request.Url.AbsolutePath.ToLower();

                // Rejects any path with two or more dots followed by a slash, such as
                // "/_css/../x"; MapPath below also checks that the resolved path stays inside the
                // program directory.
                Regex re_tra = new Regex(@"\.\.+/");
                if (re_tra.IsMatch(url))
                {
                    throw new Exception("Invalid URL: Attempted Traversal Detected");
                }

                // "/_img/logo.png" gives ["_img", "logo.png"]; "/" gives an empty array, which is
                // why the root case is handled before url_parts[0] is read.
                string[] url_parts = url.Split("/".ToArray(), StringSplitOptions.RemoveEmptyEntries);

                // Mapped for every request, so a path that resolves outside the program directory
                // throws here and reaches the catch even for non-file routes.
                string file = MapPath(url);

                el.WriteEntry("Received HTTP request for " + url, D.EventLogEntryType.Information);

                // The root path is the only case without a first segment, so it has its own branch
                // serving index.html.
                if (url == "/")
                {
                    //Root request, serve index.html
                    response = new LwsResponse(GetFileBytes(MapPath("/_html/index.html")), null);
                    el.WriteEntry("Serving file " + MapPath("/_html/index.html"));
                }
                else
                {
                    //Process possible /_* folder requests
                    switch (url_parts[0])
                    {
                        // The extension picks the content type, for example "logo.PNG" gives "png"
                        // and "image/png". Unknown extensions leave ctype as "", which LwsResponse
                        // keeps because it is not null. A missing file gives an empty body.
                        case "_img": // Serve an image file..

                            byte[] contents = GetFileBytes(file);
                            string ctype = "";

                            switch (Path.GetExtension(file).ToLower().TrimStart('.'))
                            {
                                case "jpg":
                                case "jpeg":
                                    ctype = "image/jpeg";
                                    break;
                                case "gif":
                                    ctype = "image/gif";
                                    break;
                                case "ico":
                                    ctype = "image/x-icon";
                                    break;
                                case "png":
                                    ctype = "image/png";
                                    break;
                            }

                            response = new LwsResponse(contents, ctype);
                            break;

                        case "getcertauth":  // RETURN root certificate authority file
                            // Sent as a file download with a fixed file name instead of inline
                            // content.
                            response = new LwsResponse(GetFileBytes(MapPath("/certs/ca/lanvero-root-ca.crt")), null, true, "lanvero-root-ca.crt");
                            break;

                        case "printraw": //Print PDF/Text to printer

                            //By default, let's try to print to the default printer
                            PrinterSettings printerSettings = new PrinterSettings();
                            // The printer named in the request wins; otherwise the default printer
                            // from a new PrinterSettings is used, or "" when there is none.
                            String printerName = GetRequestValue(requestData, "printer") ?? (!String.IsNullOrEmpty(printerSettings.PrinterName) ? printerSettings.PrinterName : "");

                            // Printing happens only when a "content" value was sent; otherwise an
                            // error JSON is returned.
                            if (requestData != null && GetRequestValue(requestData, "content") != null)
                            {
                                //Define text that will be sent to printer           
                                Console.WriteLine("Preparing to print");

                                try
                                {
                                    // Content must be Base64 of UTF-8 text. Invalid Base64 throws
                                    // FormatException, which the catch below turns into an error
                                    // JSON carrying its message.
                                    bool printed = RawPrinterHelper.SendStringToPrinter(printerName, DecodeBase64(requestData["content"]));
                                    // The boolean result only picks between the success and error
                                    // messages.
                                    response = printed ?
                                        new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("success", "Successfully sent job to printer " + printerName)), null) :
                                        new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", "Error sending job to printer")), null);
                                }
                                catch (Exception pex)
                                {
                                    // Printing errors are answered here, so they do not reach the
                                    // outer catch and are not written to the event log.
                                    response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", pex.Message)), null);
                                }
                            }
                            else
                            {
                                //File content was not specified        
                               response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", "No file information was received")), null);
                            }
                            break;
                        case "printers":
                            // A new PrinterSettings refers to the default printer, so its
                            // PrinterName is the default printer's name.
                            PrinterSettings ps = new PrinterSettings();
                            foreach (String printer in PrinterSettings.InstalledPrinters)
                            {
                                installedPrinters.Add(new {
                                    Printer = printer
                                });
                            }

                            // Serialize quotes and escapes the name; when no default exists a
                            // fixed sentence is sent in its place.
                            data = data + "\"DefaultPrinter\":" + jss.Serialize(!String.IsNullOrEmpty(ps.PrinterName) ? ps.PrinterName : "is not defined on your computer") + ", ";
                            data = data + "\"InstalledPrinters\":" + jss.Serialize(installedPrinters);
                            // Wrapping gives, for example, {"DefaultPrinter":"P1",
                            // "InstalledPrinters":[{"Printer":"P1"}]}.
                            data = "{" + data + "}";
                            response = new LwsResponse(Encoding.UTF8.GetBytes(data), null);
                            break;
                        case "serialports":
                            // One entry per port name, for example ["COM1","COM3"] gives
                            // {"SerialPorts":[{"Port":"COM1"},{"Port":"COM3"}]}.
                            string[] ports = SerialPort.GetPortNames();
                            for (int i = 0; i < ports.Length; i++)
                            {
                                String port = ports[i];
                                serialPorts.Add(new
                                {
                                    Port = port
                                });
                            }
                            data = data + "{\"SerialPorts\":" + jss.Serialize(serialPorts) + "}";
                            response = new LwsResponse(Encoding.UTF8.GetBytes(data), null);
                            break;
                        case "scale":
                            // Monitor object shared by the DataReceived handler, which pulses it,
                            // and the reading loop below, which waits on it.
                            var dataReceivedSignal = new object();
                            string scaleOutput = "";

                            //requested in debug (ethernet) mode?
                            bool debugMode = requestData != null && requestData.ContainsKey("debug") ? Convert.ToBoolean(requestData["debug"].ToString()) : false;

                            //Set defaults to be used if request doesn't override these settings
                            // COM1, 9600 baud, 8 data bits, no parity, no handshake, one stop bit
                            string requestPort = GetRequestValue(requestData, "port") ?? "COM1";
                            // A non-numeric baudRate or dataBits throws FormatException here,
                            // which the outer catch turns into an error JSON.
                            int requestBaud = Convert.ToInt32(GetRequestValue(requestData, "baudRate") ?? "9600");
                            int requestDataBits = Convert.ToInt32(GetRequestValue(requestData, "dataBits") ?? "8");
                            // GetParity, GetHandshake and GetStopBits fall back to their defaults
                            // on names they cannot parse, so a bad value does not fail the
                            // request.
                            Parity requestParity = GetParity(GetRequestValue(requestData, "parity") ?? "None");
                            Handshake requestHandshake = GetHandshake(GetRequestValue(requestData, "handshake") ?? "None");
                            StopBits requestStopBits = GetStopBits(GetRequestValue(requestData, "stopBits") ?? "One");
                            //UnCommon arguments
                            string requestCmd = requestData != null && requestData.ContainsKey("cmd") ? requestData["cmd"].ToString() : "W\\r\\n";

                            // The default command holds literal backslash sequences, so "W\r\n" as
                            // typed is unescaped into W, a carriage return and a line feed;
                            // request commands written with backslash escapes are converted the
                            // same way.
                            if (requestCmd.Contains("\\"))
                            {
                                requestCmd = Regex.Unescape(requestCmd);
                            }


                                //Try to connect to port and get a response

                                //Create SerialPort instance 
                                SerialPort sp = new SerialPort();

                                //Specify port settings      
                                sp.PortName = requestPort;
                                sp.BaudRate = requestBaud;
                                sp.DataBits = requestDataBits;
                                sp.Parity = requestParity;
                                sp.Handshake = requestHandshake;
                                sp.StopBits = requestStopBits;
                                sp.NewLine = "\r";

                                //Loop flag, false once the data has been read or reading failed
                                bool keepReading = true;

                                //Event handler for when data is received            
                                Action<object, SerialDataReceivedEventArgs> datareceived = (sender, e) =>
                                {
                                    // Runs on the serial port's event thread; the lock is required
                                    // because Monitor.Pulse may only be called by the thread
                                    // holding the monitor.
                                    lock (dataReceivedSignal)
                                    {
                                        Monitor.Pulse(dataReceivedSignal);
                                    }
                                };

                                //Wait for the DataReceived event, false when the timeout passes
                                Func<int, bool> waitForDataReceived = (int timeout) =>
                                {
                                    lock (dataReceivedSignal)
                                    {
                                        // Wait releases the lock while blocked and returns false
                                        // when the timeout passes with no pulse.
                                        return (Monitor.Wait(dataReceivedSignal, timeout));
                                    }
                                };


                                // Milliseconds, used for the port's read and write timeouts and,
                                // divided by three, as the wait slice in the loop: 3000 gives 1000
                                // ms, 1000 gives 333 ms.
                                int serialTimeoutValue = Int32.Parse(ConfigurationManager.AppSettings["SerialPortCommandTimeout"]);

                                // Set the read/write timeouts
                                sp.ReadTimeout = serialTimeoutValue;
                                sp.WriteTimeout = serialTimeoutValue;
                                try
                                {
                                    // Set event handler
                                    sp.DataReceived += new SerialDataReceivedEventHandler(datareceived);
                                    if (!sp.IsOpen)
                                    {
                                        sp.Open();
                                    }

                                    //Determine end time of our request
                                    DateTime endTime = DateTime.Now.AddSeconds(requestTimeout);

                                    // The command goes out before the loop begins; everything read
                                    // afterwards is treated as the reply.
                                    sp.Write(requestCmd);
                                    //Loop incoming port data (until our threshold is met)
                                    while (endTime >= DateTime.Now && keepReading != false)
                                    {
                                        // keepReading stays true only while nothing has been
                                        // collected. For example, a scale that answers "12.50 lb"
                                        // in one burst is read on the first wake-up, and the next
                                        // wake-up or timeout that finds nothing ends the loop.
                                        if (waitForDataReceived(Convert.ToInt32(Math.Floor(serialTimeoutValue /  new decimal(3)))))
                                        {
                                            //Received event. Process incoming data
                                            try
                                            {
                                                // A pulse can arrive after an earlier ReadExisting
                                                // has already taken the bytes, so zero bytes to read
                                                // is possible here.
                                                if (sp.BytesToRead > 0)
                                                {
                                                    //Add content
                                                    scaleOutput += sp.ReadExisting();
                                                }
                                                else
                                                {
                                                    //When there's no more data to read, set flag to false so loop will exit
                                                    keepReading = String.IsNullOrEmpty(scaleOutput);
                                                }
                                            }
                                            catch (System.TimeoutException tex)
                                            {                                        
                                                // Ends the loop; an error response is set only when
                                                // nothing was collected, so partial output is still
                                                // parsed below.
                                                keepReading = false;
                                                //No content was received - send error response
                                                if (String.IsNullOrEmpty(scaleOutput))
                                                    response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", tex.Message)), null);
                                                // Setting the error response makes Contents
                                                // non-empty, which skips the parsing step after the
                                                // loop.
                                                break;
                                            }
                                            catch (IOException ioex)
                                            {                                    
                                                // Same handling as the timeout case, for port I/O
                                                // failures.
                                                keepReading = false;                                        
                                                if (String.IsNullOrEmpty(scaleOutput))
                                                    response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", ioex.Message)), null);
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            //The default timeout hit, but we're yet to hit our requesttimeout ... let's try again
                                            if (sp.BytesToRead > 0)
                                            {
                                                //Add content
                                                scaleOutput += sp.ReadExisting();
                                            }
                                            // On a slice timeout the buffer is still checked, so
                                            // bytes that came in without a matching wait are
                                            // collected before the loop decides whether to go on.
                                            keepReading = String.IsNullOrEmpty(scaleOutput);
                                        }
                                    }

                                    //Close serial port connection
                                    if (sp.IsOpen)
                                    {
                                        // The port is also closed in the catch and finally blocks;
                                        // the IsOpen checks keep a second Close from running on a
                                        // closed port.
                                        sp.Close();
                                    }


                                    // Empty Contents means the loop set no error response, since
                                    // the initial LwsResponse starts with an empty body.
                                    if (response.Contents == null || response.Contents.Length == 0)
                                    {
                                        //If we got data.. parse weight into object

                                        if (!String.IsNullOrEmpty(scaleOutput))
                                        {
                                            ScaleData scaleObj = new ScaleData();

                                            if (!debugMode)
                                            {
                                                //Current behavior is to parse decimal from output - (see raw data option for pulling raw serial return data) 
                                                bool seenNum = false, seenUOM = false;
                                                // The character set counts minus signs, dots and
                                                // commas as parts of the number.
                                                var digits = new[] { '-', '.', ',', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }.ToList();

                                                string scaleNumOutput = "";
                                                string UOMOutput = "";
                                                // Spaces and line breaks are removed first, so "
                                                // 12.50 lb\r\n" becomes "12.50lb".
                                                scaleOutput = scaleOutput.Replace("\n", "").Replace("\r", "").Replace(" ", "").Trim();
                                                foreach (char digit in scaleOutput.ToArray())
                                                {
                                                    // Characters before the first number character are
                                                    // skipped, the number runs until a unit character is
                                                    // seen, and a number character after the unit stops
                                                    // the scan. "12.50lb" gives number "12.50" and unit
                                                    // "lb".
                                                    if (digits.Contains(digit))
                                                    {
                                                        if (seenUOM)
                                                        {
                                                            break;
                                                        }
                                                        seenNum = true;

                                                        scaleNumOutput = scaleNumOutput + digit;
                                                    }
                                                    else if (seenNum != false)
                                                    {
                                                        seenUOM = true;
                                                        UOMOutput = UOMOutput + digit;
                                                    }
                                                }

                                                scaleObj.Uom = !String.IsNullOrEmpty(UOMOutput) ? UOMOutput : "";

                                                if (!String.IsNullOrEmpty(scaleNumOutput))
                                                {
                                                    // Convert.ToDecimal uses the current culture, so how
                                                    // "." and "," are read depends on the machine's
                                                    // regional settings. A string such as "-" throws
                                                    // FormatException, which the catch below turns into
                                                    // an error JSON.
                                                    scaleObj.Weight = Convert.ToDecimal(scaleNumOutput);
                                                }
                                                else
                                                {
                                                    // Thrown when no number character was found; the
                                                    // catch below sends its message as an error JSON.
                                                    throw new Exception("The returned data from the scale does not contain a valid weight");
                                                }
                                            }
                                            else
                                            {
                                                // Debug mode skips parsing: Weight gets a fixed
                                                // -0.0001 and the raw output, only trimmed at its
                                                // ends, is returned in Uom.
                                                scaleObj.Weight = -0.0001m;
                                                scaleObj.Uom = scaleOutput.Trim();
                                            }

                                            //serialize to json
                                            string scaleResponseData = jss.Serialize(scaleObj);
                                            response = new LwsResponse(Encoding.UTF8.GetBytes(scaleResponseData), null);
                                        }
                                        else
                                        {
                                            //No data received from scale 
                                            throw new Exception("The scale returned no data. Please be sure the scale is configured and turned on and your communication preferences are set correctly.");
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    //Close serial port connection
                                    if (sp.IsOpen)
                                    {
                                        // Closing here as well as in finally means the port is
                                        // closed before the error response is built.
                                        sp.Close();
                                    }

                                    //Error connecting - send error response
                                    response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", ex.Message)), null);
                                }
                                finally
                                {
                                    //Close serial port connection
                                    if (sp.IsOpen)
                                    {
                                        sp.Close();
                                    }
                                }


                            break;
                        case "status":
                            // Fixed success JSON with no other side effects.
                            response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("success", "The local resource server is running")), null);
                            break;
                        default:
                            //No known processor, try to find static file for request
                            //Serve the .html extension if address is not explicit
                            //For example:  "localhost/" will serve "localhost/index.html"
                            if (url.EndsWith("/"))
                            {
                                // For example "/_html/" becomes "/_html/index.html"; url_parts is
                                // not changed by this.
                                url += "index.html";
                            }

                            //Only the /_* folders hold static files
                            response = new LwsResponse(url_parts[0].StartsWith("_") ? GetFileBytes(MapPath(url)) : new byte[0], null);

                            if (url_parts[0] == "_css")
                            {
                                // Only _css gets its own type; other static files keep text/html.
                                response.ContentType = "text/css";
                            }
                            break;
                    }
                }
                
            }
            catch (Exception e)
            {
                //Set response to be our error handler
                response = new LwsResponse(Encoding.UTF8.GetBytes(ResponseStatusString("error", e.Message)), null);

                //Log the error
                el.WriteEntry("HTTP request processing error: " + e.Message, D.EventLogEntryType.Error);
            }
            // Reached after both the normal path and the catch, since the catch handles every
            // exception from the try.
            el.Dispose();
            return response;
        }

        /// <summary>
        /// Collects body data first, then merges query string values into it. A key found in both
        /// gets the body value, a comma and the query value, for example body "a=1" with query
        /// "?a=2" gives a="1,2".
        /// </summary>
        public static Dictionary<string, string> ParseRequestData(HttpListenerRequest request)
        {
            Dictionary<string, string> post_data = new Dictionary<string, string>();

            //Check for POST or PUT body data
            if (request.HasEntityBody)
            {
                string requestString = "";
                
                // The request body stream can be read only once, and it is disposed after this
                // read.
                using (Stream requestBody = request.InputStream)
                {
                    // Decodes with the request's declared content encoding.
                    using (StreamReader requestBodyText = new StreamReader(requestBody, request.ContentEncoding))
                    {
                        requestString = requestBodyText.ReadToEnd();
                    }
                }

                //Parse request data from PUT or POST body
                post_data = ParseRequestString(requestString);
            }

            //Parse any data from the request line itself
            string requestLineData = request.Url.Query;

            if (!String.IsNullOrEmpty(requestLineData))
            {
                //Strip off the leading "?"
                if (requestLineData.StartsWith("?"))
                {
                    // Request.Url.Query includes the leading "?", which would otherwise become
                    // part of the first key.
                    requestLineData = requestLineData.Substring(1, requestLineData.Length - 1);
                }

                Dictionary<string, string> requestLineParams = ParseRequestString(requestLineData);

                // ParseRequestString returns null for empty input, so this check is needed before
                // the merge.
                if (requestLineParams != null && requestLineParams.Any())
                {
                    //Initialize returning Dictionary if necessary
                    if (post_data == null)
                    {
                        // post_data is null when the body held nothing parseable, so it is
                        // recreated before the query values are added.
                        post_data = new Dictionary<string, string>();
                    }

                    //Add items to existing dictionary
                    foreach (KeyValuePair<string, string> kvIn in requestLineParams)
                    {
                        if (post_data.ContainsKey(kvIn.Key))
                        {
                            // Repeated keys are joined with commas rather than replaced.
                            post_data[kvIn.Key] = post_data[kvIn.Key] + "," + kvIn.Value;
                        }
                        else
                        {
                            post_data.Add(kvIn.Key, kvIn.Value);
                        }
                    }
                }
            }

            return post_data;
        }

        /// <summary>
        /// Resolves a URL-style path against the directory of the running assembly, taken from its
        /// CodeBase URI. For example "/_html/index.html" becomes "&lt;program
        /// dir&gt;\_html\index.html".
        /// </summary>
        public static string MapPath(string filePath)
        {
            //Get the current directory
            var assembly = Assembly.GetExecutingAssembly().GetName().CodeBase;
            var dir = Path.GetDirectoryName(new System.Uri(assembly).LocalPath);
            // Leading slashes are stripped because Path.Combine would otherwise treat the path as
            // rooted and drop the program directory.
            while (filePath.StartsWith("/"))
            {
                filePath = filePath.Remove(0, 1);
            }

            //Keep the path inside the program directory (a rooted part such as a drive letter would leave it)
            string path = Path.GetFullPath(Path.Combine(dir, filePath));
            // A separator is added to both sides so a sibling such as "C:\app2" does not pass as
            // inside "C:\app", while MapPath("") still passes because it resolves to the directory
            // itself.
            if (!(path + Path.DirectorySeparatorChar).StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Thrown paths reach SendResponse's catch and become an error JSON.
                throw new Exception("Invalid URL: Path outside of the program directory");
            }
            return path;
        }

        /// <summary>
        /// Returns "" for a missing file instead of throwing.
        /// </summary>
        public static string GetFileContents(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return "";
            }
            return File.ReadAllText(filePath);
        }

        /// <summary>
        /// Returns an empty array for a missing file, so a missing static file gives an empty body,
        /// not an error.
        /// </summary>
        public static byte[] GetFileBytes(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return new byte[0];
            }
            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on invalid input; the bytes are then
        /// read as UTF-8 text.
        /// </summary>
        public static string DecodeBase64(string encodedString)
        {
            byte[] utf8Bytes = Convert.FromBase64String(encodedString);           
            return Encoding.UTF8.GetString(utf8Bytes);            
        }

        /// <summary>
        /// Every status and error body in SendResponse comes from this method, so they all share
        /// the ResponseStatus shape.
        /// </summary>
        public static string ResponseStatusString(string status, string message)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Serialize(new ResponseStatus(status, message));
        }

        /// <summary>
        /// Tries to read the text as a JSON object of string values first. Any deserialization
        /// error is ignored and the text is parsed as key=value pairs joined by "&amp;". Returns
        /// null for empty input or input made only of "&amp;".
        /// </summary>
        public static Dictionary<string, string> ParseRequestString(string requestData)
        {
            Dictionary<string, string> requestVars = null;

            if (!string.IsNullOrEmpty(requestData))
            {

                //Try to parse JSON object if it's there... ignore any errors and parse as regular string
                Dictionary<string, string> jsonObject = null;
                try
                {
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    jsonObject = ser.Deserialize<Dictionary<string, string>>(requestData);
                }
                catch (Exception)
                {
                }

                //requestData looks like a json object
                if (jsonObject != null)
                {
                    requestVars = jsonObject;
                }
                else
                {
                    //requestData did not evaluate, attempt to parse querystring style values
                    string[] requestVarArr = requestData.Split("&".ToArray(), StringSplitOptions.RemoveEmptyEntries);

                    if (requestVarArr != null && requestVarArr.Any())
                    {
                        // Only values are URL-decoded. "a=1&b" gives a="1" and b=""; "a=b=c" keeps
                        // only "b" for a. Repeated keys in one string make ToDictionary throw,
                        // which reaches SendResponse's catch.
                        requestVars = requestVarArr.Select(x => x.Split("=".ToArray(), StringSplitOptions.RemoveEmptyEntries)).Select(x => new { Key = x[0], Value = x.Length > 1 ? WebUtility.UrlDecode(x[1]) : "" }).ToDictionary(x => x.Key, x => x.Value);
                    }
                }
            }

            return requestVars;
        }

        /// <summary>
        /// Returns null for a missing key or a null dictionary, so callers can supply defaults with
        /// ??.
        /// </summary>
        private static string GetRequestValue(Dictionary<string, string> requestData, string key)
        {
            string value;
            if (requestData != null && requestData.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Runs generate-cert.bat from the program directory through cmd.exe with the runas verb
        /// and a hidden window, then waits for it to exit. Returns false when the FQDN has
        /// characters outside letters, digits, dot, underscore and hyphen, or when starting the
        /// process throws. Otherwise it returns true whatever the script's exit code, so callers
        /// must check for the output file.
        /// </summary>
        public static bool GenerateCert()
        {
            try
            {
                //https://stackoverflow.com/questions/12262349/setting-up-selfssl-certificates-on-non-iis-server
                D.ProcessStartInfo processStartInfo;
                D.Process process;

                string FQDN = GetFQDN().ToUpper(); //Must have FQDN of local server' Domain Name provided and all uppercase
                // The character check runs before the FQDN is joined into the command line.
                if (!Regex.IsMatch(FQDN, "^[A-Z0-9._\\-]+$"))
                {
                    return false;
                }
                string args = "generate-cert.bat -fqdn " + FQDN + " -silent true";

                processStartInfo = new D.ProcessStartInfo();

                // Shell execution is required for the runas verb to take effect.
                processStartInfo.UseShellExecute = true;
                processStartInfo.WorkingDirectory = MapPath("");
                processStartInfo.FileName = "C:\\Windows\\System32\\cmd.exe";
                processStartInfo.Verb = "runas";
                processStartInfo.Arguments = "/c " + args;
                processStartInfo.WindowStyle = D.ProcessWindowStyle.Hidden;

                process = D.Process.Start(processStartInfo);
                // Blocks OnStart until the script finishes, so the pfx file check that follows
                // sees its result.
                process.WaitForExit();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends the machine's DNS domain unless the host name already ends with it, for example
        /// "pc1" and "corp.local" give "pc1.corp.local". An empty domain matches any ending, so the
        /// bare host name is returned.
        /// </summary>
        public static string GetFQDN()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();

            if (!hostName.EndsWith(domainName))
                hostName += "." + domainName;

            return hostName;
        }


        /// <summary>
        /// Enum.TryParse is case-sensitive here, so "even" falls back to None while "Even" parses.
        /// Numeric strings also parse, for example "2" gives Parity.Even.
        /// </summary>
        public static Parity GetParity(string value)
        {
            Parity parity;

            if (!Enum.TryParse(value, out parity))
            {
                parity = Parity.None;
            }

            return parity;
        }

        /// <summary>
        /// Same parsing rules as GetParity, falling back to Handshake.None.
        /// </summary>
        public static Handshake GetHandshake(string value)
        {
            Handshake handshake;

            if (!Enum.TryParse(value, out handshake))
            {
                handshake = Handshake.None;
            }

            return handshake;
        }

        /// <summary>
        /// Same parsing rules as GetParity; the fallback is StopBits.One, matching the "One"
        /// default used by the scale branch.
        /// </summary>
        public static StopBits GetStopBits(string value)
        {
            StopBits stopBits;

            if (!Enum.TryParse(value, out stopBits))
            {
                stopBits = StopBits.One;
            }

            return stopBits;
        }

        /// <summary>
        /// Disposes the component container only for a managed dispose, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Sets the name the service is known by to the service controller.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Daldatec Local Web Server";
        }
    }
}
