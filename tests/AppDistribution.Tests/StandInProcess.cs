using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AppDistribution.Tests
{
    /// <summary>
    /// A stand-in server of stubs/ run as its own process (`dotnet stubs/NAME/bin/CFG/net10.0/NAME.dll ...`),
    /// built by the test project's references in the test's configuration; killed with the fixture.
    /// </summary>
    public sealed class StandInProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private bool _disposed;

        public StandInProcess(string name, params string[] arguments)
        {
            // bin/CFG/net10.0/ of this test project names the configuration the stand-ins were built in.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(RepositoryRoot, "stubs", name, "bin", configuration, "net10.0", name + ".dll"));
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (sender, e) => Append(e.Data);
            _process.ErrorDataReceived += (sender, e) => Append(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Also when the test host ends without disposing the fixture.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Dispose();
        }

        /// <summary>
        /// The folder that holds stubs/ and tests/.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "RepositoryService")))
                {
                    folder = folder.Parent ?? throw new DirectoryNotFoundException("No stubs/ above " + AppContext.BaseDirectory);
                }
                return folder.FullName;
            }
        }

        public bool HasExited => _process.HasExited;

        /// <summary>
        /// What the process wrote so far, for failure messages.
        /// </summary>
        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public void Dispose()
        {
            lock (_process)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    _process.WaitForExit();
                }
                _process.Dispose();
            }
        }

        private void Append(string line)
        {
            if (line != null)
            {
                lock (_output) _output.AppendLine(line);
            }
        }
    }
}
