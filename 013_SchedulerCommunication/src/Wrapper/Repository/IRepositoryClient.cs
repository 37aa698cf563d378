/*
 * Declares the asynchronous repository operations. Reads go by URI, id, local object or filter,
 * and writes use Post, Put and Delete, each with an optional cancellation token. It also exposes
 * counters of waiting, free and executing requests, and With returns a client bound to another log
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Wrapper.Repository
{
    public interface IRepositoryClient
    {
        Task<T> Get<T>(string uri, CancellationToken? cancellationToken = null, IDictionary<string, string> parameters = null);

        Task<T> Get<T>(Guid id, CancellationToken? cancellationToken = null) where T : AbstractRepositoryObject;

        Task<T> GetLocal<T>(bool full = false, CancellationToken? cancellationToken = null) where T : AbstractRepositoryObject;

        Task<List<T>> GetMany<T>(string filter = null, bool full = false, CancellationToken? cancellationToken = null) where T : AbstractRepositoryObject;

        Task<TResult> Post<TContent, TResult>(string uri, TContent content, CancellationToken? cancellationToken = null, IDictionary<string, string> parameters = null);

        Task<T> Post<T>(T content, CancellationToken? cancellationToken = null) where T : AbstractRepositoryObject;

        Task Put<T>(T content, CancellationToken? cancellationToken = null) where T : AbstractRepositoryObject;

        /// <summary>
        /// NotificationManager passes a relative URI with a handle query here to remove a
        /// notification subscription.
        /// </summary>
        Task Delete(string uri, CancellationToken? cancellationToken = null);

        Task Delete<T>(Guid id, CancellationToken? cancellationToken = null) where T : AbstractRepositoryObject;

        int WaitingCount { get; }

        int FreeCount { get; }

        int ExecutingCount { get; }

        IRepositoryClient With(ILogScope logScope);
    }
}
