// Stand-in for the maker's shared framework: the process environment as seen by the streams.
using System;

namespace Garvovex.Sense.Communication
{
    public interface IEnvironmentWrapper
    {
        /// <summary>True once the process has begun to shut down; streams then take no new work.</summary>
        bool HasShutdownStarted { get; }
    }

    public class EnvironmentWrapper : IEnvironmentWrapper
    {
        public bool HasShutdownStarted => Environment.HasShutdownStarted;
    }
}
