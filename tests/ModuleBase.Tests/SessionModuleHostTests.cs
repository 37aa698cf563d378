using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleBase;
using SessionModule;
using Xunit;

namespace ModuleBase.Tests
{
    /// <summary>
    /// The example session module hosted as its program does it: RESTHost over HTTPS with the
    /// certificate that examples/SessionModule/make-cert.sh puts in Mono's store, bound to the port
    /// by the netsh stand-in. Changes the machine's Mono certificate store and httplistener bindings.
    /// </summary>
    public class SessionModuleHostTests
    {
        /// <summary>
        /// The key is sent as the xrfkey query value on every request; the tests vary only the
        /// header.
        /// </summary>
        private const string XrfKey = "0123456789abcdef";

        [Fact]
        public void RestHostServesSessionsOverHttpsBehindTheXrfCheck()
        {
            string root = RepositoryRoot();
            // The script's trimmed stdout is taken as the certificate thumbprint; its second
            // argument is a temp path passed to the script.
            string thumbprint = Run("sh", Path.Combine(root, "examples/SessionModule/make-cert.sh") + " " + Path.Combine(Path.GetTempPath(), "modulebase-tests-cert"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs/netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The port is found free and released straight away, then handed to the host.
            int port = FreePort();
            // This setting is process-wide: a server certificate is accepted only when its
            // thumbprint equals the one just made, ignoring case, regardless of chain errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert != null && string.Equals(new System.Security.Cryptography.X509Certificates.X509Certificate2(cert).Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);

            using (var host = new RESTHost("SessionModule", new SessionModuleService(), new ArgsHandler(0, "-port=" + port, "-thumbprint=" + thumbprint)))
            {
                host.Run(false);
                string baseUri = "https://localhost:" + port + "/";

                // Posting a new session returns a response that marks the user as new and gives
                // the user directory upper-cased.
                var posted = Send("POST", baseUri + "session?xrfkey=" + XrfKey, XrfKey, "{\"UserDirectory\":\"dir\",\"UserId\":\"JDoe\",\"SessionId\":\"s1\",\"Attributes\":[{\"email\":\"kim@x\"},{\"group\":\"sales\"}]}");
                Assert.Equal(HttpStatusCode.OK, posted.Item1);
                Assert.Contains("\"NewUser\":true", posted.Item2);
                Assert.Contains("\"UserDirectory\":\"DIR\"", posted.Item2);

                // Fetching the session returns the user id lower-cased and the attributes in the
                // order they were posted; the user route with the lower-case directory and id
                // returns the same attributes.
                var fetched = Send("GET", baseUri + "session/s1?xrfkey=" + XrfKey, XrfKey, null);
                Assert.Equal(HttpStatusCode.OK, fetched.Item1);
                Assert.Contains("\"UserId\":\"jdoe\"", fetched.Item2);
                Assert.Contains("\"Attributes\":[{\"email\":\"kim@x\"},{\"group\":\"sales\"}]", fetched.Item2);
                var user = Send("GET", baseUri + "user/dir/jdoe?xrfkey=" + XrfKey, XrfKey, null);
                Assert.Equal(HttpStatusCode.OK, user.Item1);
                Assert.Contains("\"Attributes\":[{\"email\":\"kim@x\"},{\"group\":\"sales\"}]", user.Item2);

                // A missing or different XRF header gives Forbidden even though the query value is
                // present. An unknown session id gives NotFound, and posting a second session with
                // an existing id gives MethodNotAllowed.
                Assert.Equal(HttpStatusCode.Forbidden, Send("GET", baseUri + "session/s1?xrfkey=" + XrfKey, null, null).Item1);
                Assert.Equal(HttpStatusCode.Forbidden, Send("GET", baseUri + "session/s1?xrfkey=" + XrfKey, "fedcba9876543210", null).Item1);
                Assert.Equal(HttpStatusCode.NotFound, Send("GET", baseUri + "session/missing?xrfkey=" + XrfKey, XrfKey, null).Item1);
                Assert.Equal(HttpStatusCode.MethodNotAllowed, Send("POST", baseUri + "session?xrfkey=" + XrfKey, XrfKey, "{\"UserDirectory\":\"dir\",\"UserId\":\"other\",\"SessionId\":\"s1\"}").Item1);
            }
            Run("netsh", "http delete sslcert ipport=0.0.0.0:" + port);
        }

        /// <summary>
        /// Returns the status and body of one request; a null xrfHeader leaves the header out, and
        /// a null json sends no body.
        /// </summary>
        private static Tuple<HttpStatusCode, string> Send(string method, string uri, string xrfHeader, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            if (xrfHeader != null)
            {
                request.Headers[RESTHost.XRF_HEADER] = xrfHeader;
            }
            if (json != null)
            {
                request.ContentType = "application/json";
                byte[] body = Encoding.UTF8.GetBytes(json);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                // HttpWebRequest throws WebException for error statuses. The catch takes the
                // response the exception carries, so 403, 404 and 405 come back as values, while
                // failures with no response still throw.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return Tuple.Create(response.StatusCode, reader.ReadToEnd());
            }
        }

        private static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the build output folder until it finds one that contains stubs/netsh.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs/netsh")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is then read back from
            // the bound endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Stdout is read to its end before waiting, so a full pipe cannot stall the child;
                // the output is returned trimmed, which is how the thumbprint is used.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }
    }
}
