/*
 * The minimum Serilog level; SerilogBootStrapper uses Information when it is absent.
 */
using Serilog.Events;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface ILoggingConfiguration
    {
        LogEventLevel LogLevel { get; set; }
    }
}
