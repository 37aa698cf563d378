using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Autofac;
using Xunit;

namespace Proxy.Tests
{
    /// <summary>
    /// Builds and starts the repository stand-in (stubs/RepositoryService) on localhost:4242 with
    /// seed-proxy.json, then starts the proxy in console mode the way Service.Main does (same
    /// container, Runner.Run with -standalone)
    /// and waits until its REST API answers on 4243.
    /// </summary>
    public sealed class ProxyFixture : IDisposable
    {
        public const string QpsApi = "https://localhost:4243/qps";
        private readonly Process _repository;
        private readonly IContainer _container;

        public ProxyFixture()
        {
            // Walks up from the test binaries' folder one level at a time until it reaches the
            // folder that holds Program.sln, which is the root for the stubs paths below.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // The fixed ports must be free: another repository or proxy would answer in their place.
            WaitFor(() => new[] { 4242, 4243, 8443, 8080, 4244, 4248 }.All(PortIsFree), "Ports 4242, 4243, 8443, 8080, 4244 or 4248 are taken");
            var output = Path.Combine(Path.GetTempPath(), "proxy-tests-repository");
            Run("dotnet", $"build \"{Path.Combine(root, "stubs", "RepositoryService", "RepositoryService.csproj")}\" -o \"{output}\"");
            _repository = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(output, "RepositoryService.dll")}\" --seed \"{Path.Combine(root, "stubs", "RepositoryService", "seed-proxy.json")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The empty handlers plus BeginOutputReadLine/BeginErrorReadLine keep draining the
            // redirected streams, so the child never blocks on a full output pipe.
            _repository.OutputDataReceived += (s, e) => { };
            _repository.ErrorDataReceived += (s, e) => { };
            _repository.BeginOutputReadLine();
            _repository.BeginErrorReadLine();
            WaitFor(() => Call("GET", "https://localhost:4242/qrs/about").Status == 200, "The repository stand-in did not start");

            _container = Service.CreateContainer();
            var runner = _container.Resolve<IRunner>();
            // Run blocks for the proxy's lifetime, so it gets its own thread; IsBackground keeps
            // that thread from holding the test process open.
            new Thread(() => runner.Run(new[] { "-standalone" })) { IsBackground = true }.Start();
            // The alive endpoint answers with the body "true" once the REST API is up.
            WaitFor(() => Call("GET", QpsApi + "/alive").Body == "true", "The proxy did not start");
        }

        public T Resolve<T>() => _container.Resolve<T>();

        /// <summary>The Set-Cookie header of the last answer on this thread.</summary>
        [ThreadStatic]
        public static string LastSetCookie;

        /// <summary>
        /// Returns the status and body for success and error statuses alike; only failures without
        /// an HTTP response (refused connection, timeout) escape as WebException.
        /// </summary>
        public static (int Status, string Body) Call(string method, string uri, string body = null, string cookie = null, string contentType = "application/json")
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            // Redirects are not followed, so a test sees the 3xx answer itself together with its
            // Set-Cookie header.
            request.AllowAutoRedirect = false;
            if (cookie != null) request.Headers["Cookie"] = cookie;
            request.Timeout = 20000;
            // Accepts whatever certificate the local servers present.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // Only non-GET requests carry a body; a null body is sent as zero bytes with
            // Content-Length 0.
            if (method != "GET")
            {
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentType = contentType;
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // Set on every answer, so it becomes null when the answer has no Set-Cookie
                    // header.
                    LastSetCookie = response.Headers["Set-Cookie"];
                    return ((int)response.StatusCode, reader.ReadToEnd());
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                LastSetCookie = response.Headers["Set-Cookie"];
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return ((int)response.StatusCode, reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Polls every 500 ms for up to 120 s; only WebException counts as "not yet", and any other
        /// exception from the condition ends the wait at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string failure)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(120))
            {
                try
                {
                    if (condition()) return;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException(failure);
        }

        /// <summary>
        /// A port counts as taken if any active TCP listener on any local address uses it.
        /// </summary>
        private static bool PortIsFree(int port) =>
            System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().All(endpoint => endpoint.Port != port);

        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a long build cannot stall on a
        /// full pipe. On a non-zero exit code the method throws with that output.
        /// </summary>
        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + " failed: " + text);
            }
        }

        public void Dispose()
        {
            try { _container.Resolve<Core.IQPSMain>().Stop(); } catch { }
            try { _repository.Kill(); } catch { }
            _repository.Dispose();
        }
    }

    /// <summary>
    /// Classes marked [Collection("proxy")] share one ProxyFixture, built once before their first
    /// test and disposed after their last.
    /// </summary>
    [CollectionDefinition("proxy")]
    public class ProxyCollection : ICollectionFixture<ProxyFixture>
    {
    }
}
