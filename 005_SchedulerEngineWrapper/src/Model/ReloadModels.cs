/*
 * Plain data classes that Newtonsoft.Json maps to and from the engine's JSON, with each property
 * bound to a q-prefixed key by its JsonProperty attribute. ProgressData is what a progress query
 * returns and can nest ErrorData and ProgressMessage items; ReloadParams is sent with a reload
 * request.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Scheduler.EngineWrapper.Model
{
	public class ErrorData
	{
		[JsonProperty("qErrorString")]
		public string Error { get; set; }

        [JsonProperty("qLineEnd")]
        public string LineEnd { get; set; }

        [JsonProperty("qLine")]
        public string Line { get; set; }

        [JsonProperty("qErrorDataCode")]
        public ErrorDataCode ErrorDataCode { get; set; }
    }

    /// <summary>
    /// ReloadProgressManager reads only Milliseconds, TransientProgress, PersistentProgress and
    /// ErrorData from each instance and merges them into its latest snapshot; it does not use the
    /// other fields.
    /// </summary>
    public class ProgressData
    {
        [JsonProperty("qStarted")]
        public bool Started { get; set; }

        [JsonProperty("qFinished")]
        public bool Finished { get; set; }

        [JsonProperty("qCompleted")]
        public long Completed { get; set; }

        [JsonProperty("qTotal")]
        public long Total { get; set; }

        [JsonProperty("qKB")]
        public int KB { get; set; }

        [JsonProperty("qMillisecs")]
        public int Milliseconds { get; set; }

        [JsonProperty("qUserInteractionWanted")]
        public bool UserInteractionWanted { get; set; }

        [JsonProperty("qPersistentProgress")]
        public string PersistentProgress { get; set; }

        [JsonProperty("qTransientProgress")]
        public string TransientProgress { get; set; }

        /// <summary>
        /// Stays null when the key is absent from the JSON, and ReloadProgressManager replaces its
        /// stored errors only when this is non-null.
        /// </summary>
        [JsonProperty("qErrorData")]
        public IEnumerable<ErrorData> ErrorData { get; set; }

        [JsonProperty("qPersistentProgressMessages")]
        public IEnumerable<ProgressMessage> PersistentProgressMessages { get; set; }

        [JsonProperty("qTransientProgressMessage")]
        public ProgressMessage TransientProgressMessage { get; set; }
    }

    public class ProgressMessage
    {
        [JsonProperty("qMessageCode")]
        public int MessageCode { get; set; }

        [JsonProperty("qMessageParameters")]
        public IEnumerable<string> MessageParameters { get; set; }
    }

    /// <summary>
    /// ReloadProvider sends this with Mode set to 1 and both flags false.
    /// </summary>
    public class ReloadParams
    {
        [JsonProperty("qMode")]
        public int Mode { get; set; }

        [JsonProperty("qPartial")]
        public bool Partial { get; set; }

        [JsonProperty("qDebug")]
        public bool Debug { get; set; }
    }
}
