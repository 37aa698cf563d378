/*
 * Client for a TUS resumable-upload server. Every HTTP exchange goes through an injected
 * request-handler delegate. CreateAsync sends a POST and returns the absolute upload URL.
 * UploadAsync PATCHes the file from the offset stored in the workflow context, and supplies a
 * callback that refreshes that offset with a HEAD request. Other methods cover HEAD, GET, OPTIONS
 * and DELETE. Relative paths are resolved through CreateUri against BaseAddress, so BaseAddress
 * must be set before any call that passes a relative path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppDistributionService.Elastic.Exceptions;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Elastic.Tus
{
	public class TusClient : ITusClient
	{
		private readonly ILogger _logger = LoggingProvider.CreateLogger<TusClient>();
		/// <summary>
		/// The only token source, shared by the client. Cancel() affects only the requests built
		/// with its token, which are the download GET and the upload PATCH.
		/// </summary>
		private readonly CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Takes the request, a flag, an optional async callback and extra status codes.
		/// UploadAsync passes an offset-refresh callback together with Conflict and Locked; every
		/// other call passes null for both.
		/// </summary>
		private readonly Func<TusHttpRequest, bool, Func<Task>, HttpStatusCode[], Task<TusHttpResponse>> _requestHandler;

        public TusClient(Func<TusHttpRequest, bool, Func<Task>, HttpStatusCode[], Task<TusHttpResponse>> requestHandler)
        {
            _requestHandler = requestHandler;
            _cancellationTokenSource = new CancellationTokenSource();
            DefaultHeaders = new Dictionary<string, string>();
        }

        public Dictionary<string, string> DefaultHeaders { get; }
		public Uri BaseAddress { get; set; }

		/// <summary>
		/// When the caller supplies a metadata dictionary without a filename entry, the key is
		/// added to that same dictionary.
		/// </summary>
		public async Task<string> CreateAsync(string relativeUri, IFileInfo file, Dictionary<string, string> metadata = null)
		{
			if (metadata == null)
			{
				metadata = new Dictionary<string, string>();
			}

			if (!metadata.ContainsKey("filename"))
			{
				metadata["filename"] = file.Name;
			}

			return await CreateAsync(relativeUri, file.Length, metadata);
		}

		public async Task<string> CreateAsync(string relativeUri, long uploadLength, Dictionary<string, string> metadata = null)
		{
			var requestUri = CreateUri(relativeUri);

			var request = new TusHttpRequest(requestUri)
			{
				Method = HttpMethod.Post
			};

			// This is the Upload-Length header that the TUS POST requires.
			request.AddHeader("Upload-Length", uploadLength.ToString());

			if (metadata == null)
			{
				metadata = new Dictionary<string, string>();
			}

			// Keys have spaces and commas removed, and values are encoded as UTF-8 base64. Each
			// pair is written as "key value", and the pairs are joined with commas. For example,
			// {"my file":"x"} is sent as "myfile eA==".
			request.AddHeader("Upload-Metadata", string.Join(",", metadata.Select(meta => new {meta, key = meta.Key.Replace(" ", string.Empty).Replace(",", string.Empty)})
					.Select(c => new {meta = c, value = Convert.ToBase64String(Encoding.UTF8.GetBytes(c.meta.Value))})
					.Select(c => $"{c.meta.key} {c.value}")
					.ToArray()));

			var response = await GetRequestResult(request);

			// Only 201 Created counts as success here, so any other status from the handler raises
			// an exception.
			if (response.StatusCode != HttpStatusCode.Created)
				throw new Exception($"CreateFileInServer failed. {response.ResponseString}");

			if (!response.Headers.ContainsKey("Location"))
				throw new Exception("Location Header Missing");

			if (!Uri.TryCreate(response.Headers["Location"], UriKind.RelativeOrAbsolute, out var locationUri))
				throw new Exception("Invalid Location Header");

			if (!locationUri.IsAbsoluteUri)
			{
				locationUri = new Uri(new Uri(requestUri), locationUri);
			}

			return locationUri.ToString();
		}

		/// <summary>
		/// context.Location must hold the URL returned by CreateAsync. When context.Offset already
		/// equals the file length, no request is sent.
		/// </summary>
		public async Task UploadAsync(IFileInfo file, IWorkflowContext context)
		{
			var uri = CreateUri(context.Location);

			var additionalStatusesToRetry = new[] { HttpStatusCode.Conflict, HttpStatusCode.Locked };

			if (context.Offset == file.Length)
			{
				_logger.LogInformation("File have been already uploaded. {uploaded}/{length} distributed.", context.Offset, file.Length);
				return;
			}

			var request = CreatePatchRequest(uri, context, file);
			// The same request object is captured by the callback, so changing request.Offset
			// there moves the start of the body. TusHttpClient seeks the file stream to that
			// offset and sets Upload-Offset to it.
			await _requestHandler(request, true, async () =>
			{
				// context.Offset and request.Offset change only when the HEAD lookup succeeds;
				// otherwise the previous offset stays.
				if (await TryGetFileOffsetAsync(uri, context))
				{
					_logger.LogInformation("Distribution resumed from {bytesCount} bytes offset.", context.Offset);
					request.Offset = context.Offset;
				}
			}, additionalStatusesToRetry);

			_logger.LogInformation("App {appName} has been distributed.", context.AppId);
		}

		public async Task<TusHttpResponse> DownloadAsync(string relativeUri)
		{
			var uri = CreateUri(relativeUri);

			var tusHttpRequest = new TusHttpRequest(uri, _cancellationTokenSource.Token)
			{
				Method = HttpMethod.Get
			};

			// Returns the raw response; the body is available as ResponseString.
			var downloadResult = await _requestHandler(tusHttpRequest, true, null, null);

			return downloadResult;
		}

		/// <summary>
		/// Returns -1 when the status is not 200, when Upload-Offset is missing or not a number, or
		/// when the handler throws a TusException. Unlike TryGetFileOffsetAsync, this method does
		/// not accept 204.
		/// </summary>
		public async Task<long> HeadAsync(string relativeUri)
		{
			var uri = CreateUri(relativeUri);

			var request = new TusHttpRequest(uri)
			{
				Method = HttpMethod.Head
			};

			try
			{
				var response = await _requestHandler(request, true, null, null);
				if (response.StatusCode == HttpStatusCode.OK)
				{
					if (response.Headers.TryGetValue("Upload-Offset", out var offsetHeaderValue) &&
					    long.TryParse(offsetHeaderValue, out var offset))
					{
						return offset;
					}

					_logger.LogError("HEAD response {status} from {location} doesn't contain Upload-Offset header.",
						response.StatusCode, uri);
				}
			}
			catch (TusException)
			{ }

			return -1;
		}

		public async Task<TusServerInfo> GetServerInfoAsync(string relativeUri)
		{
			var uri = CreateUri(relativeUri);

			var request = new TusHttpRequest(uri)
			{
				Method = HttpMethod.Options
			};

			// This is the only request that receives DefaultHeaders.
			foreach (var header in DefaultHeaders)
			{
				request.AddHeader(header.Key, header.Value);
			}

			var response = await _requestHandler(request, true, null, null);


			if (response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.OK)
				throw new Exception($"GetServerInfo failed. {response.ResponseString}");

			// Headers that are missing leave their defaults: empty strings, and 0 for MaxSize.
			var info = new TusServerInfo();
			if (response.Headers.TryGetValue("Tus-Resumable", out var version))
			{
				info.Version = version;
			}

			if (response.Headers.TryGetValue("Tus-Version", out var supportedVersions))
			{
				info.SupportedVersions = supportedVersions;
			}

			if (response.Headers.TryGetValue("Tus-Extension", out var extensions))
			{
				info.Extensions = extensions;
			}

			if (response.Headers.TryGetValue("Tus-Max-Size", out var maxSize) &&
				long.TryParse(maxSize, out var longMaxSize))
			{
				info.MaxSize = longMaxSize;
			}

			return info;
		}

		public async Task<bool> DeleteAsync(string relativeUri)
		{
			var uri = CreateUri(relativeUri);

			var request = new TusHttpRequest(uri)
			{
				Method = HttpMethod.Delete
			};

			var response = await _requestHandler(request, true, null, null);

			// A 404 or 410 also counts as deleted, because the upload no longer exists. Exceptions
			// from the handler are not caught here.
			return (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound ||
					response.StatusCode == HttpStatusCode.Gone);
		}

		public void Cancel()
		{
			_cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// This is the only call that passes false as the handler's flag. Every failure, including
		/// the exceptions thrown in the block below, is logged at debug level and turned into
		/// false, leaving context.Offset unchanged.
		/// </summary>
		private async Task<bool> TryGetFileOffsetAsync(string uri, IWorkflowContext context)
		{
			try
			{
				var request = new TusHttpRequest(uri)
				{
					Method = HttpMethod.Head
				};

				var response = await _requestHandler(request, false, null, null);

				if (response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.OK)
					throw new Exception($"GetFileOffset failed. {response.ResponseString}");

				if (response.Headers.ContainsKey("Upload-Offset") &&
					long.TryParse(response.Headers["Upload-Offset"], out var offset))
				{
					context.Offset = offset;
					return true;
				}

				throw new Exception("Offset Header Missing");
			}
			catch (Exception ex)
			{
				_logger.LogDebug("Getting file offset for {url} failed. Message: {message}.", uri, ex.Message);
				return false;
			}
		}

		private string CreateUri(string uriString)
		{
			// try to create absolute uri
			if (Uri.TryCreate(uriString, UriKind.Absolute, out var createdUri))
			{
				return createdUri.AbsoluteUri;
			}

			// try to create uri from base
			if (BaseAddress != null && Uri.TryCreate(BaseAddress, uriString, out createdUri))
			{
				return createdUri.AbsoluteUri;
			}

			_logger.LogError($"Bad formatted Temp-Content service uri. BaseUri: {BaseAddress} RelativeUri: {uriString}");
			throw new Exception("Bad formatted Temp-content Uri");
		}

		/// <summary>
		/// The body is the file read from context.Offset onward, with the TUS PATCH content type.
		/// The request carries the shared cancellation token.
		/// </summary>
		private TusHttpRequest CreatePatchRequest(string uri, IWorkflowContext context, IFileInfo file)
		{
				var tusHttpRequest = new TusHttpRequest(uri, _cancellationTokenSource.Token)
				{
					Method = HttpMethod.Patch,
					Offset = context.Offset,
					ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/offset+octet-stream"),
					BodyFile = file
				};
			return tusHttpRequest;
		}

		private async Task<TusHttpResponse> GetRequestResult(TusHttpRequest tusHttpRequest)
		{
			try
			{
				return await _requestHandler(tusHttpRequest, true, null, null);
			}
			catch (TusException ex)
			{
				// A 413 from the server becomes an HttpAppSizeException; every other TusException
				// is rethrown unchanged.
				if (ex.StatusCode == HttpStatusCode.RequestEntityTooLarge)
				{
					_logger.LogWarning("Could not upload app to Temp-Contents, since Temp-Contents reported that the app exceeds the maximum size. statusCode={status}, reason={message}", ex.StatusCode, ex.Message);
					throw new HttpAppSizeException("App size exceeds max size available");
				}

				throw;
			}
		}
	}
}
