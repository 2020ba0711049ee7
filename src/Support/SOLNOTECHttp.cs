/*
 * A small blocking HTTP client for one base url. Link remembers the base url, timeout and default
 * content type and builds the HttpClient; postString and postBytes POST to the base url plus a
 * path and return the reply body whatever its status code, or null when no reply arrived.
 * Answered and Status describe the last request. Self-signed certificates are accepted when asked.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
	public class SOLNOTECHttp : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		/// <summary>
		/// When false, pooled connections get a zero lifetime and every request asks for
		/// Connection: close.
		/// </summary>
		private readonly bool keepAlive;
		private readonly bool acceptAnyCertificate;
		private readonly object sync = new object();
		private HttpClient client;
		private string baseUrl = string.Empty;
		private string contentType = "text/plain";
		/// <summary>
		/// Set by AddBasicAuthentication and sent with every later post. Null means no
		/// Authorization header is sent.
		/// </summary>
		private string authorization;
		private bool answered;
		private int status;
		private bool disposed;

		public SOLNOTECHttp(bool keepAlive, bool acceptAnyCertificate)
		{
			this.keepAlive = keepAlive;
			this.acceptAnyCertificate = acceptAnyCertificate;
		}

		/// <summary>
		/// True when an HTTP reply arrived for the last request, whatever its status code.
		/// </summary>
		public bool Answered { get { return answered; } }

		/// <summary>
		/// The status code of the last reply, 0 when none arrived.
		/// </summary>
		public int Status { get { return status; } }

		public void Link(string baseUrl, int timeoutSeconds, string contentType)
		{
			SocketsHttpHandler handler = new SocketsHttpHandler();
			if (acceptAnyCertificate)
			{
				// The callback returns true whatever the errors, so any server certificate is
				// accepted.
				handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
			}
			if (!keepAlive)
			{
				handler.PooledConnectionLifetime = TimeSpan.Zero;
			}

			HttpClient created = new HttpClient(handler, true);
			// A timeout of 0 or less becomes 100 seconds; for example, Link(url, 0, null) waits up
			// to 100 seconds, while 5 waits 5.
			created.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 100);

			HttpClient old;
			lock (sync)
			{
				this.baseUrl = baseUrl ?? string.Empty;
				// A null or empty content type keeps the previous default, which starts as
				// text/plain.
				if (!string.IsNullOrEmpty(contentType)) { this.contentType = contentType; }
				old = client;
				client = created;
			}
			// The old client is disposed outside the lock. A post still using it then ends in
			// ObjectDisposedException, which post logs as closed.
			old?.Dispose();
		}

		public void AddBasicAuthentication(string user, string password)
		{
			// The credentials are joined as user:password, encoded as UTF-8 and then as Base64. A
			// null user or password counts as empty.
			authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((user ?? string.Empty) + ":" + (password ?? string.Empty)));
		}

		public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
		{
			byte[] reply = post(path, Encoding.UTF8.GetBytes(body ?? string.Empty), headers, contentType, true);
			// A missing reply stays null, which is distinct from an empty body, which gives "".
			return reply == null ? null : Encoding.UTF8.GetString(reply);
		}

		public byte[] postBytes(string path, byte[] body, Dictionary<string, string> headers, string contentType)
		{
			return post(path, body ?? new byte[0], headers, contentType, false);
		}

		private byte[] post(string path, byte[] body, Dictionary<string, string> headers, string contentType, bool text)
		{
			answered = false;
			status = 0;
			// The client is read once into a local, so a Link or Dispose during the request does
			// not swap it partway through.
			HttpClient current = client;
			string url = join(baseUrl, path);
			if (disposed || current == null)
			{
				onConsole?.Invoke("SOLNOTECHttp.post(" + url + ") - not linked");
				return null;
			}

			try
			{
				using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
				{
					ByteArrayContent content = new ByteArrayContent(body);
					// A per-call content type overrides the default. A malformed one makes Parse
					// throw, and the general catch reports it through onException.
					MediaTypeHeaderValue type = MediaTypeHeaderValue.Parse(string.IsNullOrEmpty(contentType) ? this.contentType : contentType);
					// Text posts get charset utf-8 unless one is given; for example,
					// "application/json" is sent as "application/json; charset=utf-8".
					if (text && type.CharSet == null) { type.CharSet = "utf-8"; }
					content.Headers.ContentType = type;
					request.Content = content;
					if (!keepAlive) { request.Headers.ConnectionClose = true; }
					if (authorization != null) { request.Headers.TryAddWithoutValidation("Authorization", authorization); }
					if (headers != null)
					{
						foreach (KeyValuePair<string, string> header in headers)
						{
							// A header that the request headers refuse, such as Content-Type, is
							// set on the content instead and replaces any value already there.
							if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
							{
								content.Headers.Remove(header.Key);
								content.Headers.TryAddWithoutValidation(header.Key, header.Value);
							}
						}
					}

					// Send blocks until the reply arrives and does not throw on error status
					// codes, so a 404 body is returned with Status 404.
					using (HttpResponseMessage response = current.Send(request))
					{
						answered = true;
						status = (int)response.StatusCode;
						return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
					}
				}
			}
			catch (HttpRequestException ex)
			{
				onConsole?.Invoke("SOLNOTECHttp.post(" + url + ") - no reply: " + ex.Message);
			}
			catch (OperationCanceledException ex)
			{
				onConsole?.Invoke("SOLNOTECHttp.post(" + url + ") - timed out: " + ex.Message);
			}
			catch (ObjectDisposedException ex)
			{
				onConsole?.Invoke("SOLNOTECHttp.post(" + url + ") - closed: " + ex.Message);
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECHttp.post(" + url + ")", ex);
			}
			// This is reached only through a catch, so Answered is false even when a reply arrived
			// but reading its body failed.
			answered = false;
			status = 0;
			return null;
		}

		private static string join(string baseUrl, string path)
		{
			if (string.IsNullOrEmpty(path)) { return baseUrl; }
			if (baseUrl.EndsWith("/") && path.StartsWith("/")) { return baseUrl + path.Substring(1); }
			return baseUrl + path;
		}

		public void Dispose()
		{
			HttpClient old;
			lock (sync)
			{
				// Once disposed, every later post returns null and logs "not linked", and a later
				// Link does not clear this flag.
				disposed = true;
				old = client;
				client = null;
			}
			old?.Dispose();
		}
	}
}
