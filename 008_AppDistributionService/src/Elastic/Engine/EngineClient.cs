/*
 * Wraps the engine's apps endpoint: it lists apps, reads one app by id, and imports an app either
 * by file id or by streaming its bytes. Each call builds an HttpRequest, sends it through the
 * inherited SendAsync, and deserializes the JSON body into EngineApp objects. Both import paths
 * share the same status handling. A 413 becomes HttpAppSizeException, a 504 or any other failure
 * goes to WorkflowExceptionStrategy, and a cancelled task becomes AppUploadTimeoutException.
 * Streaming uploads go through a second EngineClient built from a separate request handler.
 */
using AppDistributionService.Elastic.Model;
using AppDistributionService.Model;
using AppDistributionService.Elastic.Exceptions;
using AppDistributionService.Exceptions;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AppDistributionService.Elastic.Engine
{
    internal class EngineClient : ElasticClientBase, IEngineClient
    {
        private const string ENGINE_URL = "api/v1/apps";
        private readonly ILogger _logger = LoggingProvider.CreateLogger<EngineClient>();
        /// <summary>
        /// Used only by UploadAppDirectly. It is built with the upload handler alone, so its own
        /// _uploadClient is null.
        /// </summary>
        private readonly EngineClient _uploadClient;

        public EngineClient(Func<IHttpRequest, Task<HttpResponseMessage>> requestHandler, Func<IHttpRequest, Task<HttpResponseMessage>> uploadRequestHandler = null)
            : base(requestHandler)
        {
            // Without an upload handler the field stays null and UploadAppDirectly refuses to run.
            // The nested client is created without an upload handler, so construction stops after
            // one level.
            if (uploadRequestHandler != null) _uploadClient = new EngineClient(uploadRequestHandler);
        }

        public async Task<List<EngineApp>> GetApps()
        {
            _logger.LogDebug("Getting all apps from engine with GET: {ENGINE_URL}", ENGINE_URL);

            var request = new HttpRequest(HttpMethod.Get, ENGINE_URL);
            var response = await SendAsync(request: request);

            var responseContent = (await response.Content.ReadAsStringAsync()) ?? "{}";
            return JsonConvert.DeserializeObject<List<EngineApp>>(responseContent);
        }

        public async Task<EngineApp> GetAppById(string id)
        {
            // The id is put into the path as given, so "abc" gives api/v1/apps/abc.
            var uri = $"{ENGINE_URL}/{id}";
            _logger.LogDebug("Getting app by id {id} from engine with GET: {uri}", id, uri);

            var request = new HttpRequest(HttpMethod.Get, uri);
            // NotFound is handed to SendAsync together with the request. A 404 response is then
            // answered with null instead of a parsed app, so callers must check for null.
            var response = await SendAsync(request, HttpStatusCode.NotFound);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            var responseContent = (await response.Content.ReadAsStringAsync()) ?? "{}";
            return JsonConvert.DeserializeObject<EngineApp>(responseContent);
        }

        public async Task<EngineApp> UploadAppFromTcs(string fileId)
        {
            try
            {
                var uri = $"api/v1/apps/import";
                // The import always sends mode=autoreplace plus the file id. Both pairs are given
                // to QueryHelper.CreateUri to build the request address.
                var parameters = new Dictionary<string, string> { { "mode", "autoreplace" }, { "fileId", fileId } };
                _logger.LogDebug("Uploading app From TCS to Engine with POST: {uri} parameters: {parameters}", uri, string.Join(" ", parameters.Select(kv => $"{kv.Key}:{kv.Value.ToString()}")));
                var request = new HttpRequest(HttpMethod.Post, QueryHelper.CreateUri(uri, parameters));
                // Unlike UploadAppDirectly, no extra status codes are passed to SendAsync here.
                var response = await SendAsync(request);

                // A 413 gets its own exception type, so callers can tell an oversized app apart. A
                // 504 is logged with a gateway-specific message before being handed to
                // WorkflowExceptionStrategy.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.RequestEntityTooLarge:
                        _logger.LogWarning("Could not upload app to engine, since engine reported that the app exceeds the maximum size. statusCode={status_code}, reason={reason_phrase}", response.StatusCode, response.ReasonPhrase);
                        throw new HttpAppSizeException("App size exceeds max size");
                    case HttpStatusCode.GatewayTimeout:
                        _logger.LogWarning("Could not upload app in engine, API gateway in QSEfe/Multicloud reported that it timed out when waiting for a response. statusCode={status_code}, reason={reason_phrase}", response.StatusCode, response.ReasonPhrase);
                        // If ThrowException returns, the break leads on to the general success
                        // check below.
                        WorkflowExceptionStrategy.ThrowException(response);
                        break;
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Could not upload app to engine, statusCode={status_code}, reason={reason_phrase}", response.StatusCode, response.ReasonPhrase);
                    WorkflowExceptionStrategy.ThrowException(response);
                }

                var responseContent = (await response.Content.ReadAsStringAsync()) ?? "{}";
                return JsonConvert.DeserializeObject<EngineApp>(responseContent);
            }
            catch (HttpAppSizeException)
            {
                // Exceptions raised deliberately above are rethrown untouched. These catches come
                // before the general Exception catch, so those errors are not logged a second time
                // as unknown.
                throw;
            }
            catch (WorkflowException)
            {
                throw;
            }
            catch (TaskCanceledException e)
            {
                // A cancelled HTTP call, which is also how an HttpClient timeout surfaces, is
                // mapped to AppUploadTimeoutException. The original exception is not attached as
                // the inner exception.
                _logger.LogWarning("Could not upload app to engine, Connection timeout: 'Message = {message}'", e.Message);
                throw new AppUploadTimeoutException("Client connection timeout.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack and rethrown unchanged.
                _logger.LogError(ex, "Could not upload app to engine, Other exception of unknown cause: 'Message = {message}'", ex.Message);
                throw;
            }
        }

        public async Task<EngineApp> UploadAppDirectly(System.IO.Stream appStream)
        {
            // This check runs before the stream is wrapped, so appStream is left undisposed when
            // no upload handler was configured.
            if (_uploadClient == null) throw new Exception("Direct upload could not be executed. Configured request handler not provided.");

            // The BufferedStream reads the caller's stream through an 8 KiB buffer, and
            // StreamContent copies it in 64 KiB chunks. Disposing these wrappers at the end of the
            // block also disposes appStream, so callers must not use it afterwards.
            using (var bufferedStream = new System.IO.BufferedStream(appStream, 8 * 1024))
            using (var contentStream = new StreamContent(bufferedStream, 64 * 1024))
            {
                try
                {
                    contentStream.Headers.Add("Content-Type", "binary/octet-stream");
  
                    var parameters = new Dictionary<string, string> { { "mode", "autoreplace" } };
                    var parametersForLog = string.Join(" ", parameters.Select(kv => $"{kv.Key}:{kv.Value.ToString()}"));
                    var uri = $"api/v1/apps/import";

                    _logger.LogDebug("Uploading app to engine with POST: {uri} parameters: {parametersForLog}", uri, parametersForLog);
                    var request = new HttpRequest(HttpMethod.Post, QueryHelper.CreateUri(uri, parameters)) {Content = contentStream};
                    // This request goes through _uploadClient, not this instance. 413 and 504 are
                    // passed to SendAsync, the same two codes the switch below handles.
                    var response = await _uploadClient.SendAsync(request, HttpStatusCode.RequestEntityTooLarge, HttpStatusCode.GatewayTimeout);

                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.RequestEntityTooLarge:
                            _logger.LogWarning("Could not upload app to engine, since engine reported that the app exceeds the maximum size. statusCode={status_code}, reason={reason_phrase}", response.StatusCode, response.ReasonPhrase);
                            throw new HttpAppSizeException("App size exceeds max size");
                        case HttpStatusCode.GatewayTimeout:
                            _logger.LogWarning("Could not upload app in engine, API gateway in QSEfe/Multicloud reported that it timed out when waiting for a response. statusCode={status_code}, reason={reason_phrase}", response.StatusCode, response.ReasonPhrase);
                            WorkflowExceptionStrategy.ThrowException(response);
                            break;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("Could not upload app to engine, statusCode={status_code}, reason={reason_phrase}", response.StatusCode, response.ReasonPhrase);
                        WorkflowExceptionStrategy.ThrowException(response);
                    }

                    var responseContent = (await response.Content.ReadAsStringAsync()) ?? "{}";
                    return JsonConvert.DeserializeObject<EngineApp>(responseContent);
                }
                catch (HttpAppSizeException)
                {
                    // This is the same mapping as in UploadAppFromTcs. Size and workflow
                    // exceptions pass through, cancellation becomes AppUploadTimeoutException, and
                    // anything else is logged and rethrown.
                    throw;
                }
                catch (WorkflowException)
                {
                    throw;
                }
                catch (TaskCanceledException e)
                {
                    _logger.LogWarning("Could not upload app to engine, Connection timeout: 'Message = {message}'", e.Message);
                    throw new AppUploadTimeoutException("Client connection timeout.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not upload app to engine, Other exception of unknown cause: 'Message = {message}'", ex.Message);
                    throw;
                }
            }
        }
    }
}
