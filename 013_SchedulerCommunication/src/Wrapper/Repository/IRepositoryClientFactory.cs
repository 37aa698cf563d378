/*
 * Declares creation of a repository client for a given repository URI.
 */
using System;

namespace Scheduler.Communication.Wrapper.Repository
{
    public interface IRepositoryClientFactory
    {
        IRepositoryClient Create(Uri repositoryUri);
    }
}
