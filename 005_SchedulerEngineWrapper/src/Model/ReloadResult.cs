/*
 * Json.NET maps a reload reply's qSuccess and qScriptLogFile fields to these properties.
 */
using Newtonsoft.Json;

namespace Scheduler.EngineWrapper.Model
{
	public class ReloadResult
	{
		[JsonProperty("qSuccess")]
		public bool Success { get; set; }

		[JsonProperty("qScriptLogFile")]
		public string ScriptLogFile { get; set; }
	}
}
