/*
 * Installs the local web server service, configures it after install, and undoes its SSL binding
 * before uninstall. After installation it reads the fqdn, port and installDir context parameters,
 * makes sure OpenSSL is present, writes the FQDN and HTTPS port into the first *.config file in
 * the install directory, then runs a certificate batch script with elevation. Before uninstall it
 * reads the port back from that same config file and deletes the matching SSL binding. Config
 * values are read and written by regex over the raw file text, not by XML parsing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Syrario.LocalWebServer
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public string InstallDirectory { get; set; }
        public string FullyQualifiedDomainName { get; set; }
        public int PortNumber { get; set; }
        /// <summary>
        /// InitializeComponent nests a LocalSystem process installer holding an automatic-start
        /// service installer, so both run as part of this installer.
        /// </summary>
        public ProjectInstaller() : base()
        {
            InitializeComponent();
        }
        
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            // Trimmed and upper-cased, so " host.local " becomes "HOST.LOCAL".
            FullyQualifiedDomainName = Context.Parameters["fqdn"].Trim().ToUpper();
            // A missing or non-integer port falls back to 5331, so "abc" gives 5331.
            PortNumber = int.TryParse(Context.Parameters["port"], out int port)? port : 5331;
            InstallDirectory = Context.Parameters["installDir"].Trim();
            // An exception thrown here stops this method before any config file or certificate
            // step runs.
            InstallOpenSsl(InstallDirectory);

            var configFiles = Directory.GetFiles(InstallDirectory, "*.config");

            // Only the first config file returned is edited; with none, both the settings and the
            // certificate generation are skipped.
            if (configFiles.Any())
            {
                UpdateAppSetting(configFiles[0], "FQDN", FullyQualifiedDomainName);
                UpdateAppSetting(configFiles[0], "HttpsPortNumber", PortNumber.ToString());

                MessageBox.Show("Installation will now generate the necessary SSL certificates for the local resource server");

                GenerateCert(InstallDirectory, FullyQualifiedDomainName);
            }

        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            InstallDirectory = Context.Parameters["installDir"].Trim();

            var configFiles = Directory.GetFiles(InstallDirectory, "*.config");

            if (configFiles.Any())
            {
                // The port is read from the config file, so the binding removed is the one for the
                // port written at install.
                UnbindCert(configFiles[0]);
            }
        }

        public void UpdateAppSetting(string filePath, string key, string value)
        {
            // The lookbehind and lookahead keep the key and quotes, so only the value text is
            // replaced: in <add key="FQDN" value="OLD" />, only OLD changes. The key match is
            // case-sensitive, and a missing file is left untouched.
            var regEx = "(?<=<add\\s+key=\"" + key + "\"\\s+value=\")(.+)(?=\"\\s*/>)";

            if (File.Exists(filePath))
            {
                File.WriteAllText(filePath, Regex.Replace(File.ReadAllText(filePath), regEx, value));
            }
        }

        public string GetAppSetting(string filePath, string key)
        {
            string result = "";
            var regEx = "(?<=<add\\s+key=\"" + key + "\"\\s+value=\")(.+)(?=\"\\s*/>)";

            if (File.Exists(filePath))
            {
                var match = Regex.Match(File.ReadAllText(filePath), regEx, RegexOptions.IgnoreCase);
                // Returns an empty string when the file or the key is not found.
                result = (match != null && match.Length > 0) ? match.Value : "";
            }

            return result;
        }
        
        public void InstallOpenSsl(string installPath)
        {
            // OpenSSL counts as installed when an "openssl" environment variable exists; its value
            // is not used.
            var openssl = Environment.GetEnvironmentVariable("openssl");

            if (string.IsNullOrEmpty(openssl))
            {
                var dialogResult = MessageBox.Show("OpenSsl is required for this application to work properly." + Environment.NewLine + "Ready to launch OpenSsl installer?", "Install OpenSsl", MessageBoxButtons.OKCancel);

                if (dialogResult == DialogResult.OK)
                {
                    // The bundled installer lives in the openssl subfolder of the install
                    // directory; the trailing backslash is removed before combining.
                    string openSslInstallerPath = Path.Combine(FormatPathForCombine(installPath), "openssl", "Win32OpenSSL-1_1_0d.exe");

                    ProcessStartInfo processStartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        WorkingDirectory = installPath,
                        FileName = openSslInstallerPath,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Normal
                    };

                    // Blocks until the installer exits; its exit code is not checked.
                    using (Process process = Process.Start(processStartInfo))
                        process.WaitForExit();
                }
                else
                {
                    // Declining the prompt throws, which ends the install step.
                    throw new Exception("OpenSsl is required for the application to work properly. Installation cannot continue.");
                }

            }
        }

        public bool GenerateCert(string path, string fqdn)
        {
            try
            {
                // Only letters, digits, dots and hyphens pass, and an empty string also matches;
                // anything else returns false without launching a process.
                if (!Regex.IsMatch(fqdn ?? "", @"^[A-Za-z0-9.\-]*$"))
                    return false;

                ProcessStartInfo processStartInfo = new ProcessStartInfo();

                string tmpArguments = "generate-cert.bat -fqdn " + fqdn;

                processStartInfo.UseShellExecute = true;
                processStartInfo.WorkingDirectory = path;
                processStartInfo.FileName = @"C:\Windows\System32\cmd.exe";
                processStartInfo.Verb = "runas";
                // For "HOST.LOCAL" this runs cmd /c generate-cert.bat -fqdn HOST.LOCAL elevated,
                // from the install directory.
                processStartInfo.Arguments = "/c " + tmpArguments;
                processStartInfo.WindowStyle = ProcessWindowStyle.Normal;

                using (Process process = Process.Start(processStartInfo))
                {
                    process.WaitForExit();
                }

                return true;
            }
            catch(Exception ex)
            {
                // Any failure, such as a refused elevation prompt, yields false.
                return false;
            }

        }

        public bool UnbindCert(string path)
        {
            try
            {
                string lwsPort = GetAppSetting(path, "HttpsPortNumber");

                // Digits only; an empty setting also matches.
                if (!Regex.IsMatch(lwsPort, @"^\d*$"))
                    return false;

                Version version = Environment.OSVersion.Version;
                Version osVersion = new Version(5, 2); // for Windows XP (Older OS than present)

                ProcessStartInfo processStartInfo = new ProcessStartInfo();

                string tmpArguments = version > osVersion
                    ? "Netsh http delete sslcert ipport=0.0.0.0:" + lwsPort
                    : "httpcfg delete ssl -i 0.0.0.0:" + lwsPort;

                processStartInfo.UseShellExecute = true;
                processStartInfo.WorkingDirectory = Path.GetDirectoryName(path);
                processStartInfo.FileName = @"C:\Windows\System32\cmd.exe";
                processStartInfo.Verb = "runas";
                processStartInfo.Arguments = "/c " + tmpArguments;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(processStartInfo))
                {
                    process.WaitForExit();
                }

                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
            
        }
        
        /// <summary>
        /// " C:\App\ " becomes "C:\App", and TrimEnd removes every trailing backslash, not just
        /// one; null or empty input is returned unchanged.
        /// </summary>
        public string FormatPathForCombine(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                // Trim white spaces
                path = path.Trim();
                // Remove the \ at the end of the file path
                path = path.TrimEnd(@"\".ToArray());
            }

            return path;
        }
    }

}
