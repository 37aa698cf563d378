using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garvovex.ServiceUtils.Logging
{
    /// <summary>
    /// The process-wide logger factory, set once by the host's start; until then loggers write
    /// nowhere.
    /// </summary>
    public static class LoggingProvider
    {
        private static ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;

        public static ILoggerFactory LoggerFactory
        {
            get => _loggerFactory;
            set => _loggerFactory = value ?? NullLoggerFactory.Instance;
        }

        public static ILogger<T> CreateLogger<T>() => _loggerFactory.CreateLogger<T>();

        public static ILogger CreateLogger(string categoryName) => _loggerFactory.CreateLogger(categoryName);
    }
}
