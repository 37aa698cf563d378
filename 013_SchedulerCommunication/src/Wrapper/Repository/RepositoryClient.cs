using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Common.Communication.REST.Client;
using Scheduler.Communication.Util;
using Scheduler.Domain;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Wrapper.Repository {
    /// <summary>
    /// Sends every repository call through one shared executor, so at most CONCURRENT_REQUESTS
    /// calls run at once and clients made by With add to the same count rather than each getting
    /// their own.
    /// </summary>
    public class RepositoryClient : IRepositoryClient {
        // Abstraction of a connection to Repository, enabling activation and deactivation.
        // Although sharing this is possible, it suffices to share on a higher level (for now.)
        private readonly IRepositoryConnection _connection;
        private readonly ILogScope _log;

        // Only allow a fixed number of concurrent requests to/from Repository at any given time.
        // If more requests are made, they will queue up. This should allow us to slow down the number of calls to
        // Repository when it comes back up.
        private const int CONCURRENT_REQUESTS = 100;

        // Store these calls since they require reflection and only need to be called once
        // for each type. Note that since modelType is assumed to be deterministic where
        // given type is immutable this should be safe.
        private readonly ConcurrentDictionary<Type, string> _modelTypeFullNames;

        // Internal task executor
        private readonly SemaphoreTaskExecutor _executor;

        /// <summary>
        /// Each client built here gets its own executor and name cache, so two clients built this
        /// way each allow up to 100 calls; use With to share the limit.
        /// </summary>
        public RepositoryClient(ILogScope logScope, IRepositoryConnection connection) {
            // The sub-scope is named after the runtime type, so log lines from this client are
            // grouped under RepositoryClient.
            _log = logScope.SubScope(GetType());
            _connection = connection;
            _executor = new SemaphoreTaskExecutor(CONCURRENT_REQUESTS);
            _modelTypeFullNames = new ConcurrentDictionary<Type, string>();
        }

        /// <summary>
        /// Support to enable shared state, like the RESTClient.
        /// </summary>
        /// <param name="logScope">LogScope</param>
        /// <param name="connection">RepositoryConnection</param>
        /// <param name="semaphoreTaskExecutor">SemaphoreTaskExecutor</param>
        /// <param name="modelTypeFullNames">Concurrent dictionary</param>
        private RepositoryClient(ILogScope logScope, IRepositoryConnection connection, SemaphoreTaskExecutor semaphoreTaskExecutor, ConcurrentDictionary<Type, string> modelTypeFullNames) {
            // A clone logs under its own sub-scope but keeps the connection, executor and route
            // cache of the client it came from.
            _log = logScope.SubScope(GetType());
            _connection = connection;
            _executor = semaphoreTaskExecutor;
            _modelTypeFullNames = modelTypeFullNames;
        }

        /// <summary>
        /// Create a clone of this client sharing the underlying ConnectionWithRest. Enables testing or use
        /// of multiple subscopes on different tasks using the same connection.
        /// </summary>
        /// <param name="logScope">The new LogScope</param>
        /// <returns>A shared client instance</returns>
        public IRepositoryClient With(ILogScope logScope) {
            // The executor and cache are passed as references, not copied, so waiting and running
            // counts are shared by every client made through With.
            return new RepositoryClient(logScope, _connection, _executor, _modelTypeFullNames);
        }

        /// <summary>
        /// These counts belong to the shared executor, so they cover calls from every clone and not
        /// only from this instance.
        /// </summary>
        public int WaitingCount => _executor.WaitingCount;
        public int FreeCount => _executor.FreeCount;
        public int ExecutingCount => _executor.ExecutingCount;

        #region Model-based actions

        /// <summary>
        /// Get a AbstractRepositoryObject.
        /// </summary>
        /// <typeparam name="T">Type of Entity.</typeparam>
        /// <param name="id">The Entity Id.</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>Entity or null if it doesn't exists.</returns>
        public async Task<T> Get<T>(Guid id, CancellationToken? cancellationToken = null)
            where T : AbstractRepositoryObject {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;

            // An empty id returns null without a request, the same as a record that is not found,
            // so callers cannot tell the two apart.
            if (id == Guid.Empty) return null;

            try {
                // The route is built inside the try so that a failure while resolving the model
                // type is logged with the type and id before it is rethrown.
                string uri = CreateUri<T>(id);
                // "Waiting" is logged before the executor slot is taken and "Sending" inside it,
                // so the gap between them is time spent queued behind the concurrency limit.
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Waiting to GET {0}", uri));
                T t = await Execute(FormatHelper.With("GET {0}", uri), client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sending GET {0}", uri));
                    return client.Get<T>(uri, null, null, cancellation);
                }, cancellation);

                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sent GET {0}", uri));
                return t;
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Get for Entity {0} with Id {1} was cancelled", typeof(T).Name, id), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Get for Entity {0} with Id {1}", typeof(T).Name, id), e);
                throw;
            }
        }

        /// <summary>
        /// Get local settings of Repository or null if not found.
        /// </summary>
        /// <param name="full">If the full settings should be included</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>Settings or null of not found.</returns>
        public async Task<T> GetLocal<T>(bool full = false, CancellationToken? cancellationToken = null)
            where T : AbstractRepositoryObject {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;

            try {
                // A GET on the local route returns the repository's own record of this type;
                // "/full" asks for the complete form.
                string uri = CreateUri<T>(true) + (full ? "/full" : "");
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Waiting to GET {0}", uri));
                T t = await Execute(FormatHelper.With("GET {0}", uri), client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sending GET {0}", uri));
                    return client.Get<T>(uri, null, null, cancellation);
                }, cancellation);

                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sent GET {0}", uri));
                return t;
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Get for local Entity {0} was cancelled", typeof(T).Name), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Get for local Entity {0} ", typeof(T).Name), e);
                throw;
            }
        }


        /// <summary>
        /// Get a URI from repository or null if not found (or upon errors).
        /// </summary>
        /// <typeparam name="T">Type of objects to filter on</typeparam>
        /// <param name="uri">URI to call</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <param name="parameters">Pass extra parameters to include</param>
        /// <returns>A URI or null on errors</returns>
        public async Task<T> Get<T>(string uri, CancellationToken? cancellationToken = null, IDictionary<string, string> parameters = null) {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            try {

                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Waiting to GET {0}", uri));
                var result = await Execute(FormatHelper.With("GET {0}", uri), async client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sending GET {0}", uri));
                    return await client.Get<T>(uri, null, parameters, cancellation);
                }, cancellation);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sent GET {0}", uri));

                return result;
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Get for Entity {0} with URI {1} was cancelled", typeof(T).Name, uri), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Get for Entity {0} with URI {1}", typeof(T).Name, uri), e);
                throw;
            }
        }


        /// <summary>
        /// Perform a GET to /{model} with an optional filter and load matching objects.
        /// </summary>
        /// <typeparam name="T">Type of Entity.</typeparam>
        /// <param name="filter">Filter expression.</param>
        /// <param name="full">To enable/disable full information.</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>A List of entities or empty if none found/match.</returns>
        public async Task<List<T>> GetMany<T>(string filter = null, bool full = false, CancellationToken? cancellationToken = null)
            where T : AbstractRepositoryObject {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;

            try {
                // With no filter the request goes to the plain collection route, for example
                // "task" or "task/full".
                string uri = CreateUri<T>(false) + (full ? "/full" : "");
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, filter == null ? FormatHelper.With("Waiting to GET {0}", uri) : FormatHelper.With("Waiting to GET {0} [filter={1}]", uri, filter));
                // When a filter is set, the executor label begins with "Waiting to" even though
                // the others use only the verb; it is used only for trace logs.
                var t = await Execute(filter == null ? FormatHelper.With("GET {0}", uri) : FormatHelper.With("Waiting to GET {0} [filter={1}]", uri, filter), async client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, filter == null ? FormatHelper.With("Sending GET {0}", uri) : FormatHelper.With("Sending GET {0} [filter={1}]", uri, filter));
                    return await client.Get<List<T>>(uri, filter, null, cancellation);
                }, cancellation);

                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, filter == null ? FormatHelper.With("Sent GET {0}", uri) : FormatHelper.With("Sent GET {0} [filter={1}]", uri, filter));
                return t;

            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("LoadMany for Entity was {0} cancelled", typeof(T).Name), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in LoadMany for Entity {0}", typeof(T).Name), e);
                throw;
            }
        }

        /// <summary>
        /// Post a content to an URI via POST with some optional parameters.
        /// </summary>
        /// <typeparam name="TContent">Posted content to translate into JSON</typeparam>
        /// <typeparam name="TResult">Result from server</typeparam>
        /// <param name="uri">URI to call</param>
        /// <param name="content">Content to post</param>
        /// <param name="parameters">Optional parameters to add</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>A TResult on success</returns>
        public async Task<TResult> Post<TContent, TResult>(string uri, TContent content, CancellationToken? cancellationToken = null, IDictionary<string, string> parameters = null) {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            try {
                // These calls give the format and argument separately instead of using
                // FormatHelper, unlike the other methods here.
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, "Waiting to POST {0}", uri);
                TResult t = await Execute(FormatHelper.With("POST {0}", uri), async client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, "Sending POST {0}", uri);
                    string result = await client.Post(uri, content, parameters, cancellation);
                    // The response body is read as a string and deserialized here, so a TResult
                    // that does not match the response fails inside the executor slot.
                    TResult deserialized = client.Deserialize<TResult>(result);
                    return deserialized;
                }, cancellation);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, "Sent POST {0}", uri);

                return t;
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Post for Entity {0} to URI {1} was cancelled", typeof(TContent).Name, uri), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Post for Entity {0} to URI {1}", typeof(TContent).Name, uri), e);
                throw;
            }
        }


        /// <summary>
        /// Post a new AbstractRepositoryObject.
        /// </summary>
        /// <typeparam name="T">Type of Entity.</typeparam>
        /// <param name="content">Content to post.</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>The entity returned from the server (may have changes made).</returns>
        public async Task<T> Post<T>(T content, CancellationToken? cancellationToken = null)
            where T : AbstractRepositoryObject {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            try {
                string uri = CreateUri<T>(false);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, "Waiting to POST {0}", uri);
                T t = await Execute(FormatHelper.With("POST {0}", uri), async client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, "Sending POST {0}", uri);
                    // ModifiedDate is set inside the executor, when the request is about to be
                    // sent, not when the call was queued, so a long wait in the queue does not
                    // give an older timestamp.
                    content.ModifiedDate = SystemTime.Now;
                    string result = await client.Post(uri, content, null, cancellation);
                    T deserialized = client.Deserialize<T>(result);
                    return deserialized;
                }, cancellation);
                // This reads t.ID, so a null result from deserialization would throw here after
                // the request has already succeeded.
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, "Sent POST {0}, got back ID={1}", uri, t.ID);

                return t;
            } catch (TaskCanceledException t) {
                // content is used in both catch blocks, so a null content throws a
                // NullReferenceException from the handler.
                _log.System.Debug(FormatHelper.With("Post for Entity {0} with Id {1} was cancelled", typeof(T).Name, content.ID), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Post for Entity {0} with Id {1}", typeof(T).Name, content.ID), e);
                throw;
            }
        }

        /// <summary>
        /// Put an existing AbstractRepositoryObject with updated information.
        /// </summary>
        /// <typeparam name="T">Type of Entity.</typeparam>
        /// <param name="content">Content to replace.</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>Task</returns>
        public async Task Put<T>(T content, CancellationToken? cancellationToken = null)
            where T : AbstractRepositoryObject {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            try {
                // The id comes from the content, so the record is replaced at the route of its own
                // ID.
                string uri = CreateUri<T>(content.ID);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Waiting to PUT {0}", uri));
                await Execute(FormatHelper.With("PUT {0}", uri), client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sending PUT {0}", uri));
                    // The content object passed in is changed in place, so the caller's instance
                    // gets the new ModifiedDate.
                    content.ModifiedDate = SystemTime.Now;
                    return client.Put(uri, content, cancellation);
                }, cancellation);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sent PUT {0}", uri));
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Put for Entity {0} with Id {1} was cancelled", typeof(T).Name, content.ID), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Put for Entity {0} with Id {1}", typeof(T).Name, content.ID), e);
                throw;
            }
        }


        /// <summary>
        /// Delete a specific URI.
        /// </summary>
        /// <param name="uri">URI to delete</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>Task</returns>
        public async Task Delete(string uri, CancellationToken? cancellationToken = null) {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            try {
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Waiting to DELETE {0}", uri));
                await Execute(FormatHelper.With("DELETE {0}", uri), client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sending DELETE {0}", uri));
                    return client.Delete(uri, cancellation);
                }, cancellation);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sent DELETE {0}", uri));
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Delete for URI {0} was cancelled", uri), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Delete for URI {0}", uri), e);
                throw;
            }
        }

        /// <summary>
        /// Delete a specific AbstractRepositoryObject.
        /// </summary>
        /// <typeparam name="T">Type of Entity.</typeparam>
        /// <param name="id">Id of Entity to delete.</param>
        /// <param name="cancellationToken">Request cancellation.</param>
        /// <returns>Task</returns>
        public async Task Delete<T>(Guid id, CancellationToken? cancellationToken = null)
            where T : AbstractRepositoryObject {
            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            try {
                // Unlike Get, an empty id is not skipped here; a request is still sent to
                // "<route>/" followed by the all-zero Guid.
                string uri = CreateUri<T>(id);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Waiting to DELETE {0}", uri));
                await Execute(FormatHelper.With("DELETE {0}", uri), client => {
                    _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sending DELETE {0}", uri));
                    return client.Delete(uri, cancellation);
                }, cancellation);
                _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.RepositoryCommunication, FormatHelper.With("Sent DELETE {0}", uri));
            } catch (TaskCanceledException t) {
                _log.System.Debug(FormatHelper.With("Delete for Entity {0} with Id {1} was cancelled", typeof(T).Name, id), t);
                throw;
            } catch (Exception e) {
                _log.System.Error(FormatHelper.With("Unexpected exception in Delete for Entity {0} with Id {1}", typeof(T).Name, id), e);
                throw;
            }
        }
        #endregion

        #region Support methods
        /// <summary>
        /// Create an URI for an action
        /// </summary>
        /// <returns>URI</returns>
        private string CreateUri<T>(bool local = false) {
            // The request type is mapped to its model class first, so all types that map to the
            // same model share one route.
            Type type = new ModelInformationProvider().GetModelClassType(typeof(T));
            string name = GetFullName(type);
            // A local route adds "/local" to the model route, for example "task" becomes
            // "task/local".
            return local ? name + "/local" : name;
        }

        /// <summary>
        /// Create an URI, optionally with an ID attached
        /// </summary>
        private string CreateUri<T>(Guid id) { return CreateUri(typeof(T), id); }


        /// <summary>
        /// Create an URI, optionally with an ID attached
        /// </summary>
        private string CreateUri(Type type, Guid id) {
            Type classType = new ModelInformationProvider().GetModelClassType(type);
            // The Guid is written in its default form, with hyphens and no braces, after a slash.
            return GetFullName(classType) + "/" + id;
        }


        /// <summary>
        /// Get a full name for a class based on namespace if found, otherwise type name lowercase.
        /// </summary>
        private string GetFullName(Type modelType) {
            string route;
            // The route is cached for each type, so reflection over the attributes runs only once
            // for each model type.
            if (_modelTypeFullNames.TryGetValue(modelType, out route)) return route;

            route = modelType.Name.ToLowerInvariant();
            // Attributes from base classes count as well, because inherit is true.
            var resource = (ResourceAttribute)modelType.GetCustomAttributes(typeof(ResourceAttribute), true).FirstOrDefault();
            // A resource name without a dot is ignored and the lowercase type name is used; a
            // dotted name such as "App.Task" becomes "app/task".
            if (resource != null && resource.FullName.Contains('.')) {
                route = resource.FullName.Replace('.', '/').ToLowerInvariant();
            }
            // If two threads race, both compute the same route and the first TryAdd wins; the
            // result does not depend on which.
            _modelTypeFullNames.TryAdd(modelType, route);
            return route;
        }

        /// <summary>
        /// Execute task.
        /// </summary>
        /// <param name="label">Label used for trace logs</param>
        /// <param name="taskFactory">Which REST call to make</param>
        /// <param name="cancellationToken">Caller provided cancellation</param>
        /// <returns></returns>
        private Task Execute(string label, Func<ITaskRestClient, Task> taskFactory, CancellationToken cancellationToken) {
            // The client is fetched inside the executor, so a request holds its slot for the whole
            // time it runs, and cancellation works only through the executor and the token passed
            // to each call.
            return _executor.Execute(async () => {
                ITaskRestClient client = await _connection.GetClient();
                await taskFactory(client);
            }, cancellationToken, label);
        }


        /// <summary>
        /// Execute task.
        /// </summary>
        /// <typeparam name="T">Return type of task</typeparam>
        /// <param name="label">Label used for trace logs</param>
        /// <param name="taskFactory">Which REST call to make</param>
        /// <param name="cancellationToken">Caller provided cancellation</param>
        /// <returns></returns>
        private Task<T> Execute<T>(string label, Func<ITaskRestClient, Task<T>> taskFactory, CancellationToken cancellationToken) {
            return _executor.Execute(async () => {
                ITaskRestClient client = await _connection.GetClient();
                T t = await taskFactory(client);
                return t;
            }, cancellationToken, label);
        }
        #endregion
    }


    public class RepositoryClientFactory : IRepositoryClientFactory {
        private readonly Func<Uri, RepositoryClient> _factory;

        public RepositoryClientFactory(ILogScope logScope, IBaseRESTClientFactory baseRestClientFactory, Func<IBaseRESTClient, string, ISchedulerRestClient> schedulerRestClientProvider) {
            _factory = uri => {
                // Every client created for a URI gets its own connection and its own executor, so
                // the request limit applies per URI instance and not across the whole process.
                RepositoryConnection connection = new RepositoryConnection(logScope, baseRestClientFactory, schedulerRestClientProvider, uri);
                return new RepositoryClient(logScope, connection);
            };
        }

        /// <summary>
        /// Create an IRepositoryClient for a Uri.
        /// </summary>
        /// <param name="repositoryUri"></param>
        /// <returns></returns>
        public IRepositoryClient Create(Uri repositoryUri) {
            return _factory(repositoryUri);
        }
    }
}
