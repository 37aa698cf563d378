/*
 * Sends a TusHttpRequest over HttpClient and converts the reply into a TusHttpResponse. Sending,
 * status validation and response copying run in that order. Cancellation, HTTP and I/O failures
 * are rethrown as TusException tagged with the request method.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace AppDistributionService.Elastic.Tus
{
    public class TusHttpClient : ITusHttpClient
    {
        private readonly HttpClient _client;

        public TusHttpClient(HttpClient client)
        {
            _client = client;
        }

        public async Task<TusHttpResponse> PerformRequestAsync(TusHttpRequest tusRequest)
        {
            try
            {
                var httpResponseMessage = await SendRequest(tusRequest);
                // Any non-2xx status throws a TusException here, so callers only see success codes
                // in a returned response.
                await ValidateResponse(httpResponseMessage);
                var response = await GetResponseAsync(httpResponseMessage, tusRequest);
                return response;
            }
            catch (OperationCanceledException cancelEx)
            {
                throw new TusException(cancelEx)
                {
                    Method = tusRequest.Method.ToString()
                };
            }
            catch (HttpRequestException e) when (!(e is TusException))
            {
                throw new TusException(e)
                {
                    Method = tusRequest.Method.ToString()
                };
            }
            catch (IOException ex)
            {
                throw new TusException(ex)
                {
                    Method = tusRequest.Method.ToString()
                };
            }
        }

        private static async Task ValidateResponse(HttpResponseMessage responseMessage)
        {
            if (!responseMessage.IsSuccessStatusCode)
            {
                // The error body is preferred as the message, and the reason phrase is used only
                // when there is no content.
                var message = responseMessage.Content != null ? await responseMessage.Content.ReadAsStringAsync() : null;
                throw new TusException(responseMessage.StatusCode, message ?? responseMessage.ReasonPhrase);
            }
        }

        private static async Task<TusHttpResponse> GetResponseAsync(HttpResponseMessage httpResponseMessage, TusHttpRequest tusRequest)
        {
            // The cancellation is noticed only after the response has arrived, so the upload
            // itself has already been sent.
            tusRequest.ThrowIfRequestWasCanceled();

            var tusHttpResponse = new TusHttpResponse
            {
                StatusCode = httpResponseMessage.StatusCode
            };

            if (httpResponseMessage.Content != null)
            {
                tusHttpResponse.ResponseString = await httpResponseMessage.Content.ReadAsStringAsync();
            }

            foreach (var (key, value) in httpResponseMessage.Headers)
            {
                // A header with several values is stored as one string joined with ';'. Only
                // response headers are copied; content headers such as Content-Type are not.
                tusHttpResponse.Headers[key] = string.Join(';', value);
            }

            return tusHttpResponse;
        }

        private async Task<HttpResponseMessage> SendRequest(TusHttpRequest tusHttpRequest)
        {
            var request = new HttpRequestMessage(tusHttpRequest.Method, tusHttpRequest.Url);
            request.Headers.UserAgent.Add(tusHttpRequest.UserAgent);

            foreach (var (key, value) in tusHttpRequest.Headers)
            {
                request.Headers.Add(key, value);
            }

            HttpResponseMessage response;
            // For a 100-byte file with Offset 40, the stream starts at byte 40 and 60 bytes are
            // sent. The Upload-Offset header is replaced so that it always matches the stream
            // position.
            if (tusHttpRequest.BodyFile != default)
            {
                // The stream and content are disposed once SendAsync returns, so a retry of the
                // same request opens the file again.
                using (var fileStream = tusHttpRequest.BodyFile.CreateReadStream())
                {
                    fileStream.Position = tusHttpRequest.Offset;
                    using (var content = new StreamContent(fileStream))
                    {
                        request.Headers.Remove("Upload-Offset");
                        request.Headers.Add("Upload-Offset", tusHttpRequest.Offset.ToString());
                        request.Content = content;
                        request.Content.Headers.ContentType = tusHttpRequest.ContentType;
                        response = await _client.SendAsync(request);
                    }
                }
            }
            else
            {
                response = await _client.SendAsync(request);
            }
            return response;
        }
    }
}
