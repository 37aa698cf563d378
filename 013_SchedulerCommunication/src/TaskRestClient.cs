/*
 * Wraps the callback-style IBaseRESTClient methods in tasks by means of TaskCompletionSource. Each
 * call registers the optional token to cancel the returned task, and both the success and the
 * error callback dispose that registration before completing it. All completions use the Try
 * methods, so whichever happens first decides the outcome and later ones are ignored. Get maps a
 * 404 to a null body, which gives default(T). Delete treats a 404 error as success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Communication.Util;

namespace Scheduler.Communication
{
    /// <summary>
    /// Very similar to Garvovex.Sense.Common.Communication.Rest.Client.RestClient.
    /// However, we would instead like to use Task objects when calling the async methods.
    /// </summary>
    public class TaskRestClient : ITaskRestClient
    {
        private readonly IBaseRESTClient _restClient;

        public TaskRestClient(IBaseRESTClient restClient)
        {
            _restClient = restClient;
        }

        public async Task<T> Get<T>(
            string uri,
            string filter = null,
            IDictionary<string, string> parameters = null,
            CancellationToken? cancellation = null
        )
        {
            // A null body comes only from a 404 in HandleGetResponse, so reference types give null
            // and value types their default.
            var result = await Get(uri, filter, parameters, cancellation);
            return result != null ? Deserialize<T>(result) : default(T);
        }

        public Task Put<T>(string uri, T content, CancellationToken? cancellation = null)
        {
            var completionSource = new TaskCompletionSource<object>();
            // The token is not passed to PutAsync, so cancelling only ends the returned task; the
            // request's later callback then finds the task already completed.
            var registration = cancellation?.Register(() => completionSource.TrySetCanceled());

            _restClient.PutAsync(uri, content, () =>
            {
                registration?.Dispose();
                // The object-typed source stands in for a plain Task, so null is the only result.
                completionSource.TrySetResult(null);
            }, (ex) =>
            {
                registration?.Dispose();
                completionSource.TrySetException(ex);
            });

            return completionSource.Task;
        }

        public Task<string> Post<T>(
            string uri,
            T content,
            IDictionary<string, string> parameters = null,
            CancellationToken? cancellation = null
        )
        {
            var completionSource = new TaskCompletionSource<string>();

            // Parameters are appended to the uri as a query string.
            if (parameters != null)
            {
                var uriBuilder = new UriBuilder();
                foreach (var parameter in parameters)
                {
                    uriBuilder.AddQueryParameter(parameter.Key, parameter.Value);
                }
                uri += uriBuilder.Query;
            }

            // The registration is made after the query string is built, just before the request is
            // sent.
            var registration = cancellation?.Register(() => completionSource.TrySetCanceled());

            _restClient.PostAsync(uri, content, (response) =>
            {
                registration?.Dispose();
                // The task yields the response string the client returned for the POST.
                completionSource.TrySetResult(response);
            }, (ex) =>
            {
                registration?.Dispose();
                completionSource.TrySetException(ex);
            });

            return completionSource.Task;
        }

        public Task Delete(string uri, CancellationToken? cancellation = null)
        {
            var completionSource = new TaskCompletionSource<object>();
            var registration = cancellation?.Register(() => completionSource.TrySetCanceled());

            _restClient.DeleteAsync(uri, (response) =>
            {
                registration?.Dispose();
                completionSource.TrySetResult(response);
            }, (ex) =>
            {
                registration?.Dispose();
                var webException = ex as WebException;
                var response = webException?.Response as HttpWebResponse;
                // A 404 completes the task with string.Empty, so the TrySetException after it
                // returns false and the delete counts as success.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    // The deleted object did not exist.
                    completionSource.TrySetResult(string.Empty);
                }
                // Every other error, or one that is not a WebException, faults the task with the
                // original exception.
                completionSource.TrySetException(ex);
            });

            return completionSource.Task;
        }

        public T Deserialize<T>(string content)
        {
            // The client deserializes to the runtime type; the cast throws InvalidCastException if
            // the object it returns is not a T.
            return (T)_restClient.Deserialize(content, typeof(T));
        }

        private Task<string> Get(
            string uri,
            string filter = null,
            IDictionary<string, string> parameters = null,
            CancellationToken? cancellation = null
        )
        {
            var completionSource = new TaskCompletionSource<string>();

            // The query string is built from the parameters and appended to the uri, the same way
            // Post does it.
            if (parameters != null)
            {
                var uriBuilder = new UriBuilder();
                foreach (var parameter in parameters)
                {
                    uriBuilder.AddQueryParameter(parameter.Key, parameter.Value);
                }
                uri += uriBuilder.Query;
            }

            var registration = cancellation?.Register(() => completionSource.TrySetCanceled());

            // The filter goes to GetAsync as its own argument, apart from the query parameters.
            _restClient.GetAsync(uri, filter, (response) =>
            {
                registration?.Dispose();
                HandleGetResponse(response, completionSource);
            }, (ex) =>
            {
                registration?.Dispose();
                completionSource.TrySetException(ex);
            });

            return completionSource.Task;
        }

        private static void HandleGetResponse(
            IRestResponse response, TaskCompletionSource<string> completionSource
        )
        {
            // The checks run in order: no response, then 404, then other bad codes, and only then
            // is the body read.
            if (!response.GotResponse)
            {
                completionSource.TrySetException(new RestFailureException("No response from server."));
                return;
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                completionSource.TrySetResult(null);
                return;
            }

            // Only 200, 201 and 204 are accepted; a 500, for example, faults with "Invalid
            // response code from server: InternalServerError".
            if (response.StatusCode != HttpStatusCode.OK &&
                response.StatusCode != HttpStatusCode.Created &&
                response.StatusCode != HttpStatusCode.NoContent)
            {
                completionSource.TrySetException(new RestFailureException(
                    string.Format(CultureInfo.InvariantCulture, "Invalid response code from server: {0}", response.StatusCode)));
                return;
            }

            // Disposing the reader also closes the response stream.
            using (var responseStream = new StreamReader(response.ResponseStream))
            {
                try
                {
                    completionSource.TrySetResult(responseStream.ReadToEnd());
                }
                catch (Exception ex)
                {
                    // A read failure keeps the original exception as the inner exception.
                    completionSource.TrySetException(new RestFailureException(
                        string.Format(CultureInfo.InvariantCulture, "Invalid response content from server."), ex));
                }
            }
        }
    }
}
