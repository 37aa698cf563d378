// Stand-in for the repository service's connector SDK: the contract a user directory connector plug-in implements.
using System;
using System.Collections.Generic;

namespace Garvovex.Sense.UserDirectoryConnector
{
    /// <summary>Receives the connector's log lines; the repository service routes them to its own log.</summary>
    public delegate void Logger(LogType type, string message);

    public interface IUserDirectoryConnector : IDisposable
    {
        /// <summary>The connector's settings with their defaults; the repository service fills in their values.</summary>
        IEnumerable<UdcSetting> GetConfiguration();

        /// <summary>Connects with the current settings; true when the directory is operational.</summary>
        bool Setup(Logger logger);

        /// <summary>The users and groups of the directory, or only the named accounts (and their groups) when given.</summary>
        IList<UdcEntity> SyncUsers(params string[] accounts);

        string UserDirectoryName { get; }

        bool IsOperational { get; }

        string UserDirectoryTypeLocalizedName { get; }
    }
}
