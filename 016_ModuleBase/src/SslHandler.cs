/*
 * Registers the HTTPS binding for a listener port with the HTTP server API by running netsh. It
 * finds the service certificate through CertificateHandler, deletes any binding for the port on
 * all addresses, then adds a new one with the certificate hash. The ArgsHandler overloads pass its
 * thumbprint and port and default to requiring client certificate negotiation. Returns false only
 * when no certificate is found.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using ModuleBase;

namespace ModuleBase
{
    public static class SslHandler
    {
        public static bool RegSsl(ArgsHandler argsHandler)
        {
            return RegSsl(argsHandler, true);
        }

        public static bool RegSsl(ArgsHandler argsHandler, bool useClientAuth)
        {
            return RegSsl(argsHandler.Thumbprint, argsHandler.HttpsPort, useClientAuth);
        }

        public static bool RegSsl(string certificateThumbprint, int listenerPort, bool useClientAuth)
        {
            // Cleanup previous bindings and reinitialize them
            X509Certificate2 serviceCert = CertificateHandler.FindServiceCert(certificateThumbprint);
            if (serviceCert == null)
            {
                Console.WriteLine(@"No proper SSL certificate found...");
                Console.WriteLine(@"Have the Garvovex Root- and SSL certificates been installed on this machine and the client certificate on the current user running this service?");
                return false;
            }

            string ipPort = @"0.0.0.0:" + listenerPort.ToString(CultureInfo.InvariantCulture);
            ExecCmd(@"netsh", @"http delete sslcert ipport=" + ipPort);

            string arguments = @"http add sslcert ipport=" + ipPort +
                            @" certhash=" + serviceCert.GetCertHashString() + @" appid={" + Guid.NewGuid() + @"}";
            if (useClientAuth)
            {
                arguments += @" clientcertnegotiation=enable";
            }

            // Exit codes are not read, so true is returned once both commands have run, whether
            // netsh succeeded or not.
            ExecCmd(@"netsh", arguments);
            return true;
        }

        /// <summary>
        /// Runs the command without a shell or window and waits for it to finish; standard output
        /// is redirected but not read.
        /// </summary>
        private static void ExecCmd(string cmd, string args)
        {
            using (var process = new Process())
            {
                ProcessStartInfo startInfo = process.StartInfo;
                startInfo.FileName = cmd;
                startInfo.Arguments = args;
                startInfo.ErrorDialog = true;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                process.Start();
                process.WaitForExit();
            }
        }
    }
}
