/*
 * Sends blocking HTTP requests through one shared HttpClient and turns every response or caught
 * exception into a result object instead of letting it propagate. A static constructor sets TLS,
 * gzip/deflate decompression, the timeout and a JSON Accept header once per process. Each instance
 * only carries the Logger that receives request lines and errors. Each public method builds an
 * HttpRequestMessage, optionally adds a Bearer token, waits on SendAsync, and copies status, body
 * and success into HttpResult or HttpBytesResult. Transport failures come back with status code 0
 * and Success false, so callers check Success rather than catching.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using KSeFClient.Constants;

namespace KSeFClient.Infrastructure
{
	public class KSeFHttpClient
	{
		/// <summary>
		/// Shared by every instance and set only in the static constructor. Its defaults are
		/// process-wide, so per-request settings such as Authorization go on each
		/// HttpRequestMessage instead.
		/// </summary>
		private static readonly HttpClient _client;
		private readonly Logger _logger;

		static KSeFHttpClient()
		{
			// First tries TLS 1.2, 1.1 and 1.0 together. If the runtime rejects that, it falls
			// back to TLS 1.2 alone, and if that also throws, the setting is left unchanged. The
			// exceptions are swallowed so the type initializer itself cannot fail.
			try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; }
			catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }

			// The handler decompresses responses, so Body and Data hold the decoded payload.
			var handler = new HttpClientHandler
			{
				AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
			};
			_client = new HttpClient(handler);
			// One timeout covers every request. When it elapses, SendAsync throws
			// TaskCanceledException, which each method maps to a timeout result.
			_client.Timeout = TimeSpan.FromMilliseconds(AppConstants.HttpTimeoutLongMs);
			_client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		}

		public KSeFHttpClient(Logger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Posts a JSON string and returns the reply as text. A null or empty accessToken sends no
		/// Authorization header. The calling thread blocks until the body has been read.
		/// </summary>
		public HttpResult PostJson(string url, string jsonBody, string accessToken = null)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Post, url);
				request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
				if (!string.IsNullOrEmpty(accessToken))
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

				_logger.Log("POST " + url);
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				// RetryAfterSeconds stays 0 when the header is absent. A delta is rounded up to
				// whole seconds, so 1.2 s becomes 2. A date is turned into seconds from now, and a
				// date already past clamps to 0.
				int retryAfterSeconds = 0;
				var retryAfter = response.Headers.RetryAfter;
				if (retryAfter != null)
				{
					if (retryAfter.Delta.HasValue)
						retryAfterSeconds = (int)Math.Max(0, Math.Ceiling(retryAfter.Delta.Value.TotalSeconds));
					else if (retryAfter.Date.HasValue)
						retryAfterSeconds = (int)Math.Max(0, Math.Ceiling((retryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds));
				}
				// Success follows IsSuccessStatusCode (2xx). A non-2xx reply is not treated as an
				// error here and keeps its body, so the caller can read the server's error
				// details.
				return new HttpResult
				{
					StatusCode = (int)response.StatusCode,
					Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode,
					RetryAfterSeconds = retryAfterSeconds
				};
			}
			catch (TaskCanceledException)
			{
				// No cancellation token is passed, so this exception comes from the client
				// timeout.
				_logger.Error("POST " + url + ": Timeout");
				return HttpResult.NetworkError("Przekroczono limit czasu połączenia z serwerem KSeF");
			}
			catch (HttpRequestException ex)
			{
				// Connection-level failures such as DNS or TLS errors; the exception message is
				// appended to the user-facing text.
				_logger.Error("POST " + url + ": " + ex.Message);
				return HttpResult.NetworkError("Błąd połączenia z serwerem KSeF: " + ex.Message);
			}
			catch (Exception ex)
			{
				// Any other exception, such as a malformed URL, still becomes a NetworkError
				// result carrying the raw message.
				_logger.Error("POST " + url + ": " + ex.Message);
				return HttpResult.NetworkError(ex.Message);
			}
		}

		/// <summary>
		/// Same flow as PostJson, but the body is sent as application/xml while the Accept header
		/// still asks for JSON.
		/// </summary>
		public HttpResult PostXml(string url, string xmlBody, string accessToken = null)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Post, url);
				request.Content = new StringContent(xmlBody, Encoding.UTF8, "application/xml");
				if (!string.IsNullOrEmpty(accessToken))
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

				_logger.Log("POST " + url);
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				int retryAfterSeconds = 0;
				var retryAfter = response.Headers.RetryAfter;
				if (retryAfter != null)
				{
					if (retryAfter.Delta.HasValue)
						retryAfterSeconds = (int)Math.Max(0, Math.Ceiling(retryAfter.Delta.Value.TotalSeconds));
					else if (retryAfter.Date.HasValue)
						retryAfterSeconds = (int)Math.Max(0, Math.Ceiling((retryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds));
				}
				return new HttpResult
				{
					StatusCode = (int)response.StatusCode,
					Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode,
					RetryAfterSeconds = retryAfterSeconds
				};
			}
			catch (TaskCanceledException)
			{
				_logger.Error("POST " + url + ": Timeout");
				return HttpResult.NetworkError("Przekroczono limit czasu połączenia z serwerem KSeF");
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("POST " + url + ": " + ex.Message);
				return HttpResult.NetworkError("Błąd połączenia z serwerem KSeF: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("POST " + url + ": " + ex.Message);
				return HttpResult.NetworkError(ex.Message);
			}
		}

		/// <summary>
		/// Unlike the POST methods, it does not read Retry-After, so RetryAfterSeconds is always 0
		/// here.
		/// </summary>
		public HttpResult Get(string url, string accessToken = null)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Get, url);
				if (!string.IsNullOrEmpty(accessToken))
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

				_logger.Log("GET " + url);
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				return new HttpResult
				{
					StatusCode = (int)response.StatusCode,
					Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode
				};
			}
			catch (TaskCanceledException)
			{
				_logger.Error("GET " + url + ": Timeout");
				return HttpResult.NetworkError("Przekroczono limit czasu połączenia z serwerem KSeF");
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("GET " + url + ": " + ex.Message);
				return HttpResult.NetworkError("Błąd połączenia z serwerem KSeF: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("GET " + url + ": " + ex.Message);
				return HttpResult.NetworkError(ex.Message);
			}
		}

		/// <summary>
		/// Same as Get without any token, and with error texts that do not name the KSeF server.
		/// </summary>
		public HttpResult GetWithoutAuth(string url)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Get, url);
				_logger.Log("GET (no auth) " + url);
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				return new HttpResult
				{
					StatusCode = (int)response.StatusCode,
					Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode
				};
			}
			catch (TaskCanceledException)
			{
				_logger.Error("GET (no auth) " + url + ": Timeout");
				return HttpResult.NetworkError("Przekroczono limit czasu połączenia");
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("GET (no auth) " + url + ": " + ex.Message);
				return HttpResult.NetworkError("Błąd połączenia: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("GET (no auth) " + url + ": " + ex.Message);
				return HttpResult.NetworkError(ex.Message);
			}
		}

		public HttpBytesResult GetBytes(string url, string accessToken = null)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Get, url);
				if (!string.IsNullOrEmpty(accessToken))
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

				_logger.Log("GET (bytes) " + url);
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				int retryAfterSeconds = 0;
				var retryAfter = response.Headers.RetryAfter;
				if (retryAfter != null)
				{
					if (retryAfter.Delta.HasValue)
						retryAfterSeconds = (int)Math.Max(0, Math.Ceiling(retryAfter.Delta.Value.TotalSeconds));
					else if (retryAfter.Date.HasValue)
						retryAfterSeconds = (int)Math.Max(0, Math.Ceiling((retryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds));
				}
				// ContentType is the bare media type without parameters such as charset, or empty
				// when the reply has no Content-Type.
				return new HttpBytesResult
				{
					StatusCode = (int)response.StatusCode,
					Data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode,
					ContentType = response.Content.Headers.ContentType?.MediaType ?? "",
					RetryAfterSeconds = retryAfterSeconds
				};
			}
			catch (TaskCanceledException)
			{
				// Failures here are not logged. StatusCode stays 0 and Data stays null, so callers
				// must check Success before reading Data.
				return new HttpBytesResult { Success = false, ErrorMessage = "Timeout" };
			}
			catch (Exception ex)
			{
				return new HttpBytesResult { Success = false, ErrorMessage = ex.Message };
			}
		}

		/// <summary>
		/// Uploads raw bytes with PUT and no Authorization header. x-ms-blob-type: BlockBlob is the
		/// header Azure Blob Storage requires when a blob is created with a single PUT.
		/// </summary>
		public HttpResult PutBytes(string url, byte[] data)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Put, url);
				var content = new ByteArrayContent(data);
				content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
				request.Content = content;
				request.Headers.TryAddWithoutValidation("x-ms-blob-type", "BlockBlob");

				// Only the first 80 characters of the URL are logged, so a 300-character URL is
				// cut after 80. The "..." is appended even to shorter URLs.
				_logger.Log("PUT (bytes) " + url.Substring(0, Math.Min(url.Length, 80)) + "...");
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				return new HttpResult
				{
					StatusCode = (int)response.StatusCode,
					Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode
				};
			}
			catch (TaskCanceledException)
			{
				_logger.Error("PUT (bytes): Timeout");
				return HttpResult.NetworkError("Przekroczono limit czasu przesyłania pliku");
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("PUT (bytes): " + ex.Message);
				return HttpResult.NetworkError("Błąd przesyłania pliku: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("PUT (bytes): " + ex.Message);
				return HttpResult.NetworkError(ex.Message);
			}
		}

		public HttpResult PostEmpty(string url, string accessToken = null)
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Post, url);
				// The body is empty but still declares application/json, so a Content-Type header
				// is sent.
				request.Content = new StringContent("", Encoding.UTF8, "application/json");
				if (!string.IsNullOrEmpty(accessToken))
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

				_logger.Log("POST (empty) " + url);
				var response = _client.SendAsync(request).GetAwaiter().GetResult();
				return new HttpResult
				{
					StatusCode = (int)response.StatusCode,
					Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
					Success = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.NoContent
				};
			}
			catch (TaskCanceledException)
			{
				_logger.Error("POST (empty) " + url + ": Timeout");
				return HttpResult.NetworkError("Przekroczono limit czasu połączenia");
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("POST (empty) " + url + ": " + ex.Message);
				return HttpResult.NetworkError("Błąd połączenia: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("POST (empty) " + url + ": " + ex.Message);
				return HttpResult.NetworkError(ex.Message);
			}
		}
	}

	/// <summary>
	/// StatusCode 0 means no HTTP response was received; otherwise it holds the server's status.
	/// </summary>
	public class HttpResult
	{
		public int StatusCode { get; set; }
		/// <summary>
		/// Defaults to empty so Body can be read without a null check, even after a network error.
		/// </summary>
		public string Body { get; set; } = "";
		public bool Success { get; set; }
		/// <summary>
		/// Filled only by NetworkError. For any received response it stays empty, even when Success
		/// is false.
		/// </summary>
		public string ErrorMessage { get; set; } = "";
		public int RetryAfterSeconds { get; set; }

		public static HttpResult NetworkError(string message) => new HttpResult
		{
			StatusCode = 0,
			Body = "",
			Success = false,
			ErrorMessage = message
		};
	}
}

namespace KSeFClient.Infrastructure
{
	/// <summary>
	/// Binary twin of HttpResult (GetBytes): Data instead of Body, plus the response ContentType.
	/// </summary>
	public class HttpBytesResult
	{
		public int StatusCode { get; set; }
		public byte[] Data { get; set; }
		public bool Success { get; set; }
		public string ContentType { get; set; } = "";
		public string ErrorMessage { get; set; }
		public int RetryAfterSeconds { get; set; }
	}
}
