using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Communication.Util
{
    /// <summary>
    /// Generic REST calls on relative URIs. Every asynchronous call takes an optional cancellation
    /// token.
    /// </summary>
    public interface ITaskRestClient
    {
        /// <summary>
        ///     Get the result of requesting an object from the given uri
        /// </summary>
        Task<T> Get<T>(string uri, string filter = null, IDictionary<string, string> parameters = null, CancellationToken? cancellation = null);

        /// <summary>
        ///     Put the given object into the put-request to the specified uri
        /// </summary>
        Task Put<T>(string uri, T content, CancellationToken? cancellation = null);

        /// <summary>
        ///     Posts a given object to the specified uri
        /// </summary>
        Task<string> Post<T>(string uri, T content, IDictionary<string, string> parameters = null, CancellationToken? cancellation = null);

        /// <summary>
        ///     Deletes the task at the specified uri
        /// </summary>
        Task Delete(string uri, CancellationToken? cancellation = null);

        /// <summary>
        /// Converts raw response content, such as the string returned by Post, into T.
        /// </summary>
        T Deserialize<T>(string content);
    }
}
