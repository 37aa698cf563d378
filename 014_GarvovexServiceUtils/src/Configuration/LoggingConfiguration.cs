/*
 * Holds a Serilog event level; the converter writes it to JSON by name, such as "Warning", instead
 * of as an integer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Configuration
{
    public class LoggingConfiguration : ILoggingConfiguration
    {
        public LoggingConfiguration()
        {
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventLevel LogLevel { get; set; }
    }
}
