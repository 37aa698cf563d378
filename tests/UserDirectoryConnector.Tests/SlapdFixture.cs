/*
 * Runs a private slapd for one test class. The constructor picks a free loopback port and starts
 * the server through the ldap/slapd.sh script next to the test assembly, using a fresh temp
 * directory. Dispose stops the server and deletes that directory. Static helpers set connector
 * settings by name and read entities and attribute values from sync results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvovex.Sense.UserDirectoryConnector;

namespace UserDirectoryConnector.Tests
{
    /// <summary>
    /// A slapd of its own on a free port of 127.0.0.1 with the small directory of ldap/directory.ldif
    /// (users alice, bob, carol; groups developers, testers and engineering holding both), stopped on Dispose.
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        public const string BaseDn = "dc=example,dc=com";
        public const string Admin = "cn=admin,dc=example,dc=com";
        public const string AdminPassword = "secret";

        /// <summary>
        /// A new GUID per fixture keeps each server's data directory separate; the "N" format
        /// yields 32 hex digits without hyphens.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "udc-slapd-" + Guid.NewGuid().ToString("N"));

        public SlapdFixture()
        {
            // Binding to port 0 makes the OS choose a free port. The listener is closed again so
            // that slapd can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Script("start", Port.ToString());
        }

        public int Port { get; }

        public void Dispose()
        {
            Script("stop");
            // An IOException during cleanup is swallowed so that deleting the temp directory
            // cannot fail the test run.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private void Script(params string[] args)
        {
            string script = Path.Combine(Path.GetDirectoryName(typeof(SlapdFixture).Assembly.Location), "ldap", "slapd.sh");
            // Runs bash "<script>" <command> "<dir>" followed by the remaining arguments, for
            // example start with the port. Only the script path and the directory are quoted.
            var start = new ProcessStartInfo("bash", "\"" + script + "\" " + args[0] + " \"" + _dir + "\" " + string.Join(" ", args.Skip(1)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end, then standard error, and both are kept for
                // the failure message.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit throws, so a failed start makes the fixture constructor fail for
                // the whole class.
                if (process.ExitCode != 0) throw new InvalidOperationException("slapd.sh " + args[0] + " failed: " + output);
            }
        }

        /// <summary>Sets settings by name, as the repository service does with the stored values.</summary>
        public static void Configure(IUserDirectoryConnector connector, IDictionary<string, string> values)
        {
            List<UdcSetting> settings = connector.GetConfiguration().ToList();
            foreach (KeyValuePair<string, string> value in values)
            {
                // Single throws when a key matches no setting or several, so a misspelt setting
                // name fails the test at once.
                settings.Single(s => s.Name == value.Key).Value = value.Value;
            }
        }

        /// <summary>
        /// Throws unless exactly one entity carries that DN.
        /// </summary>
        public static UdcEntity Entity(IEnumerable<UdcEntity> entities, string dn) => entities.Single(e => e.ExternalId == dn);

        /// <summary>
        /// Ordinal sorting lets tests compare against fixed arrays regardless of attribute order or
        /// culture.
        /// </summary>
        public static string[] Values(UdcEntity entity, string type) =>
            entity.Attributes.Where(a => a.Type == type).Select(a => a.Value).OrderBy(v => v, StringComparer.Ordinal).ToArray();
    }
}
