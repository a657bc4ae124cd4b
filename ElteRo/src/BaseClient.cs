/*
 * Provides shared HTTP plumbing for clients of one server base URL. Each verb helper logs the
 * request and builds the URL by concatenating ServerUrl and the path. It then goes through
 * MakeHttpRequestAndEnsureSuccess, which calls MakeHttpRequest to block on the task with its own
 * timeout and turn HTTP transport errors into ExporterException. A non-success response is
 * disposed and turned into an ExporterException that carries the server's message when one can be
 * read. Subclasses supply the wording of network error messages, and the HttpClient is released
 * through the dispose pattern.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ElteRo
{

    internal abstract class BaseClient : IDisposable
	{
		public readonly string ServerUrl;
		protected const int DefaultTimeoutSecs = 60;
		protected bool disposedValue = false;
		protected HttpClient httpClient = new HttpClient();

		protected abstract string ExporterExceptionMessage(Exception source);

		public BaseClient(string serverUrl)
		{
			httpClient.DefaultRequestHeaders.Add("X-Requested-By", "Fennorix");
			ServerUrl = serverUrl;
			// The HttpClient timeout is disabled so that the per-call timeoutSecs in
			// MakeHttpRequest is the only limit.
			httpClient.Timeout = Timeout.InfiniteTimeSpan;
		}

		/// <summary>
		/// Wraps http request performed by <paramref name="requestFunc"/> to unify network error handling.
		/// </summary>
		/// <exception cref="ExporterException"/>
		protected HttpResponseMessage MakeHttpRequest(Func<Task<HttpResponseMessage>> requestFunc, int timeoutSecs = DefaultTimeoutSecs)
		{
			Task<HttpResponseMessage> req = requestFunc();
			bool timedOut;
			try
			{
				// Wait returns false when the time runs out, for example after 60000 ms with the
				// default 60 seconds. A faulted task raises AggregateException here.
				timedOut = !req.Wait(timeoutSecs * 1000);
			}
			catch (AggregateException ex)
			{
				// Only the first inner exception is looked at. HttpRequestException is wrapped
				// with the subclass's message, and anything else is rethrown.
				Exception error = ex.InnerExceptions[0];
				if (error is HttpRequestException)
				{
					throw new ExporterException(ExporterExceptionMessage(error), error);
				}
				else
				{
					throw error;
				}
			}
			if (timedOut)
			{
				throw new ExporterException("Fennorix communication error. Check if Fennorix is running.");
			}
			// The task has finished by this point, so Result does not block.
			return req.Result;
		}

		/// <summary>
		/// Wraps HTTP request performed by <paramref name="requestFunc"/>, unifies network error handling and makes sure that the response status code indicates success.
		/// </summary>
		/// <exception cref="ExporterException"/>
		protected HttpResponseMessage MakeHttpRequestAndEnsureSuccess(Func<Task<HttpResponseMessage>> requestFunc, int timeoutSecs = DefaultTimeoutSecs)
		{
			HttpResponseMessage res = MakeHttpRequest(requestFunc, timeoutSecs);
			if (res.IsSuccessStatusCode)
			{
				return res;
			}
			try
			{
				// The reason phrase is the fallback message when the body provides nothing better.
				string message = res.ReasonPhrase ?? "";
				JsonHttpErrorResponse result = null;
				if (res.Content.Headers.ContentType?.MediaType?.ToLower() == "application/json")
				{
					try
					{
						// A JSON body that fails to parse, or has no message field, leaves the
						// reason phrase in place.
						result = JsonUtil.JsonFromStream<JsonHttpErrorResponse>(res.Content.ReadAsStreamAsync().Result);
					}
					catch (System.Exception )
					{
						// Ignore
					}
					if (result != null && result.message != null)
					{
						message = result.message;
					}
				}
				else if (res.Content.Headers.ContentType?.MediaType?.ToLower() == "text/plain")
				{
					// A plain-text body replaces the message entirely, even when the body is
					// empty.
					message = res.Content.ReadAsStringAsync().Result;
				}

				throw new ExporterException(message);
			}
			finally
			{
				// The failed response is disposed before the exception leaves, so callers only
				// ever get successful responses to dispose.
				res.Dispose();
			}
		}

		protected HttpResponseMessage Get(string path, int timeoutSecs = DefaultTimeoutSecs)
		{
			Logger.Debug("GET " + ServerUrl + path);
			return MakeHttpRequestAndEnsureSuccess(() => httpClient.GetAsync(ServerUrl + path), timeoutSecs);
		}

		protected HttpResponseMessage Delete(string path, int timeoutSecs = DefaultTimeoutSecs)
		{
			Logger.Debug("DELETE " + ServerUrl + path);
			return MakeHttpRequestAndEnsureSuccess(() => httpClient.DeleteAsync(ServerUrl + path), timeoutSecs);
		}

		protected HttpResponseMessage PostJson<JsonType>(string path, JsonType json, int timeoutSecs = DefaultTimeoutSecs) where JsonType : class
		{
			Logger.Debug("POST " + ServerUrl + path);
			// The body is serialized once, before the request function is handed to
			// MakeHttpRequestAndEnsureSuccess.
			ByteArrayContent content = SerializeJson(json);
			return MakeHttpRequestAndEnsureSuccess(() => httpClient.PostAsync(ServerUrl + path, content), timeoutSecs);
		}

		protected HttpResponseMessage PutJson<JsonType>(string path, JsonType json, int timeoutSecs = DefaultTimeoutSecs) where JsonType : class
		{
			Logger.Debug("PUT " + ServerUrl + path);
			ByteArrayContent content = SerializeJson(json);
			return MakeHttpRequestAndEnsureSuccess(() => httpClient.PutAsync(ServerUrl + path, content), timeoutSecs);
		}

		protected static ByteArrayContent SerializeJson<JsonType>(JsonType json) where JsonType : class
		{
			MemoryStream ms = JsonUtil.JsonToMemoryStream(json);
			// GetBuffer returns the underlying array, which can be longer than the written data,
			// so the stream length limits the content to the bytes actually written.
			return new ByteArrayContent(ms.GetBuffer(), 0, (int)ms.Length)
			{
				Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
			};
		}

		public bool DoesSceneExist(string sceneName)
		{
			Logger.Debug("Checking if scene exists: " + sceneName);
			using (var request = new HttpRequestMessage(HttpMethod.Head, this.ServerUrl + "/scenes/" + sceneName + "/"))
			{
				using (var res = MakeHttpRequest(() => httpClient.SendAsync(request)))
				{
					// Only 200 counts as existing. Any other status returns false without
					// throwing, but network errors and timeouts still throw from MakeHttpRequest.
					return res.StatusCode == HttpStatusCode.OK;
				}
			}
		}

		#region JSON contracts

		/// <summary>
		/// Field names in these contracts are the JSON keys exchanged with the server, so renaming
		/// a field changes the wire format.
		/// </summary>
		[DataContract]
		protected class JsonHttpErrorResponse
		{
			[DataMember] internal string message;
		}

		[DataContract]
		protected class JsonRequestFileImportArgs
		{
			[DataMember] internal string srcPath;
			[DataMember] internal string dstFileName;
		}

		[DataContract]
		protected class JsonRequestPathImportArgs
		{
			[DataMember] internal string path;
		}

		[DataContract]
		protected class JsonStatusResponse
		{
			[DataMember] internal int revitExporterVersion;
		}

		[DataContract]
		protected class JsonCreateSceneArgs
		{
			[DataMember] internal string name;
		}

		#endregion

		#region Dispose pattern (http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx)

		protected virtual void Dispose(bool disposing)
		{
			// After the first call, further Dispose calls do nothing.
			if (!disposedValue)
			{
				if (disposing)
				{
					// The HttpClient is released only on an explicit Dispose, not from the
					// finalizer.
					httpClient.Dispose();
					httpClient = null;
				}
				disposedValue = true;
			}
		}

		~BaseClient()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

	}

}
