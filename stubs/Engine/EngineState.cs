// Stand-in for the engine: what all sockets share (settings, the names of known apps, where script
// logs and saved apps go) and the reload itself. A reload takes a few seconds in steps, so its
// progress can be polled; it fails when the app's id or name contains "fail".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Engine
{
    public sealed class EngineState
    {
        private readonly Dictionary<string, string> _appNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public EngineState(IConfiguration config, ILogger log)
        {
            Log = log;
            ReloadDuration = TimeSpan.FromSeconds(config.GetValue("reloadSeconds", 3.0));
            var temp = Path.GetTempPath();
            // The repository stand-in archives script logs from the same default folder.
            ScriptLogFolder = config["scriptLogFolder"] ?? Path.Combine(temp, "engine-standin", "ScriptLogs");
            AppFolder = config["appFolder"] ?? Path.Combine(temp, "engine-standin", "Apps");
            var seed = config["seed"];
            if (!string.IsNullOrEmpty(seed))
            {
                // The apps of a repository seed ("app": [{id, name}]) give the documents their names.
                var root = JsonNode.Parse(File.ReadAllText(seed), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
                foreach (var pair in root.Where(p => p.Key.Equals("app", StringComparison.OrdinalIgnoreCase)))
                    foreach (var app in pair.Value?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                        if (app["id"] != null) _appNames[app["id"].ToString()] = app["name"]?.ToString() ?? "";
            }
        }

        public ILogger Log { get; }
        public TimeSpan ReloadDuration { get; }
        public string ScriptLogFolder { get; }
        public string AppFolder { get; }

        public string NameOf(string appId) => _appNames.TryGetValue(appId, out var name) && name.Length > 0 ? name : appId;

        public static bool Fails(string appId, string name) =>
            appId.Contains("fail", StringComparison.OrdinalIgnoreCase) || name.Contains("fail", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An opened document.</summary>
    public sealed class Doc
    {
        public int Handle;
        public string AppId;
        public string Name;
        public DateTime? LastReloadTime;
        public bool LastReloadSucceeded;
    }

    /// <summary>One running or finished reload; its request id is what GetProgress names.</summary>
    public sealed class Reload
    {
        private readonly object _lock = new object();
        private readonly List<string> _lines = new List<string>();
        private readonly List<JsonObject> _errors = new List<JsonObject>();
        private readonly DateTime _started = DateTime.UtcNow;
        private int _reported;
        private string _transient = "";
        private int _completed;
        private const int Steps = 5;

        public Reload(Doc doc) { Doc = doc; }

        public Doc Doc { get; }
        public CancellationTokenSource Cancel { get; } = new CancellationTokenSource();
        public bool Finished { get; private set; }

        private void Line(string text)
        {
            lock (_lock)
            {
                _lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text);
                _transient = text;
            }
        }

        /// <summary>Runs the reload's steps and writes its script log; answers success and the log file.</summary>
        public async Task<(bool Success, string ScriptLogFile)> Run(EngineState engine)
        {
            bool fails = EngineState.Fails(Doc.AppId, Doc.Name);
            // No load script is run: the reload is five timed steps, each a fifth of
            // ReloadDuration, so the default 3 seconds gives 600 ms a step.
            var step = TimeSpan.FromTicks(engine.ReloadDuration.Ticks / Steps);
            bool success = false;
            try
            {
                Line($"Execution started for app {Doc.Name} ({Doc.AppId}).");
                await Step(step, "Connecting to the data source");
                await Step(step, $"{Doc.Name}_Data << source");
                // The fetched line count is made up from a hash of the app id: 1000 plus a value
                // from 0 to 8999, so each app id always reports the same count between 1000 and
                // 9999.
                await Step(step, $"Lines fetched: {1000 + Math.Abs(StableHash(Doc.AppId)) % 9000}");
                // Failure comes only from the word "fail" in the app's id or name, not from what a
                // script does; it adds one error entry and ends after four steps, so qCompleted
                // stays at 4 of a qTotal of 5.
                if (fails)
                {
                    const string message = "Script error: the load statement failed (the app's id or name contains \"fail\")";
                    lock (_lock) _errors.Add(new JsonObject { ["qErrorString"] = message, ["qLineEnd"] = "", ["qLine"] = "LOAD * FROM source;", ["qErrorDataCode"] = 0 });
                    await Step(step, message);
                    Line("Execution Failed");
                }
                else
                {
                    await Step(step, "Creating search index");
                    await Step(step, "Execution finished.");
                    success = true;
                }
            }
            catch (OperationCanceledException)
            {
                Line("Execution aborted by CancelReload");
            }
            finally
            {
                lock (_lock) Finished = true;
            }
            Doc.LastReloadSucceeded = success;
            Doc.LastReloadTime = DateTime.UtcNow;

            Directory.CreateDirectory(engine.ScriptLogFolder);
            var file = Path.Combine(engine.ScriptLogFolder,
                $"{Doc.AppId}.{DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture)}.log");
            string[] lines;
            lock (_lock) lines = _lines.ToArray();
            await File.WriteAllLinesAsync(file, lines);
            return (success, file);
        }

        private async Task Step(TimeSpan delay, string text)
        {
            await Task.Delay(delay, Cancel.Token);
            Line(text);
            lock (_lock) _completed++;
        }

        /// <summary>qProgressData: what happened since the last poll, the current step and the errors.</summary>
        public JsonObject Progress()
        {
            lock (_lock)
            {
                var fresh = _lines.Skip(_reported).ToList();
                _reported = _lines.Count;
                return new JsonObject
                {
                    ["qStarted"] = true,
                    ["qFinished"] = Finished,
                    ["qCompleted"] = _completed,
                    ["qTotal"] = Steps,
                    ["qKB"] = 0,
                    ["qMillisecs"] = (int)(DateTime.UtcNow - _started).TotalMilliseconds,
                    ["qUserInteractionWanted"] = false,
                    ["qPersistentProgress"] = string.Join("\n", fresh),
                    ["qTransientProgress"] = _transient,
                    ["qErrorData"] = _errors.Count == 0 ? null : new JsonArray(_errors.Select(e => (JsonNode)e.DeepClone()).ToArray()),
                    ["qPersistentProgressMessages"] = new JsonArray(),
                    ["qTransientProgressMessage"] = new JsonObject { ["qMessageCode"] = 0, ["qMessageParameters"] = new JsonArray() }
                };
            }
        }

        public static JsonObject NoProgress() => new JsonObject
        {
            ["qStarted"] = false,
            ["qFinished"] = false,
            ["qCompleted"] = 0,
            ["qTotal"] = 0,
            ["qKB"] = 0,
            ["qMillisecs"] = 0,
            ["qUserInteractionWanted"] = false,
            ["qPersistentProgress"] = "",
            ["qTransientProgress"] = ""
        };

        private static int StableHash(string text)
        {
            unchecked
            {
                int hash = 17;
                foreach (var c in text) hash = hash * 31 + c;
                return hash == int.MinValue ? 0 : hash;
            }
        }
    }
}
