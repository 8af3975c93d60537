/*
 * Loads a certificate file with its private key, checks for it or adds it to a LocalMachine
 * certificate store, and binds it to every IPv4 address on a port. The binding runs netsh or
 * httpcfg in an elevated, hidden cmd.exe. The loaded certificate is the only state, and its
 * thumbprint links the steps: IsInstalled searches the store by it and BindToPort passes it as the
 * certificate hash.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Syrario.LocalWebServer
{
    //Server SSL certificate made by generate-cert.bat: store installation and port binding
    public class CertificateInfo
    {
        //Application id given to the SSL binding of the service
        private const string AppId = "{31d9dd20-ea17-46ea-9029-27c876a5882c}";

        private readonly X509Certificate2 certificate;

        /// <summary>
        /// The key flags keep the private key in the machine key set and persist it beyond this
        /// object, so the LocalMachine entry that Install adds still has its key.
        /// </summary>
        public CertificateInfo(string path)
        {
            //generate-cert.bat exports the certificate and its key with an empty password
            this.certificate = new X509Certificate2(path, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        }

        public bool IsInstalled(StoreName storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // validOnly is false, so an expired or untrusted copy also counts as installed.
                return store.Certificates.Find(X509FindType.FindByThumbprint, this.certificate.Thumbprint, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }

        public void Install(StoreName storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(this.certificate);
            }
            finally
            {
                store.Close();
            }
        }

        //Bind the certificate to 0.0.0.0:port, netsh above Windows 5.2 and httpcfg on 5.2 and below
        public void BindToPort(int port)
        {
            string ipPort = "0.0.0.0:" + port;
            // Example: version 6.1 chooses netsh, while 5.1.2600 is below 5.2 and chooses httpcfg.
            string arguments = Environment.OSVersion.Version > new Version(5, 2)
                ? "netsh http add sslcert ipport=" + ipPort + " certhash=" + this.certificate.Thumbprint + " appid=" + AppId
                : "httpcfg set ssl -i " + ipPort + " -h " + this.certificate.Thumbprint;

            // The runas verb needs UseShellExecute and asks Windows to run cmd.exe elevated,
            // because changing bindings needs administrator rights.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = @"C:\Windows\System32\cmd.exe",
                Verb = "runas",
                Arguments = "/c " + arguments,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = Process.Start(processStartInfo))
            {
                process.WaitForExit();
                // cmd /c passes on the tool's exit code, so a failed binding surfaces here as an
                // exception.
                if (process.ExitCode != 0)
                {
                    throw new Exception("Binding the certificate to " + ipPort + " failed with exit code " + process.ExitCode);
                }
            }
        }
    }
}
