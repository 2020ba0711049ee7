/*
 * The callback listener: an HttpListener on one prefix that answers every POST with what
 * onRespondBody returns for the request path and UTF-8 body; other methods get 405. Requests are
 * handled on background threads. A taken port raises onDuplicate. Dispose frees the port at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECHttpCws : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onDuplicate;
		/// <summary>
		/// onRespondBody receives the request path and the body text, and returns the reply bytes
		/// and a content type. A null reply or null bytes still sends 200 with an empty body, and a
		/// null or empty type leaves ContentType unset.
		/// </summary>
		public Func<string, string, Tuple<byte[], string>> onRespondBody;

		private HttpListener listener;
		private Thread acceptThread;
		/// <summary>
		/// This is volatile so the accept thread and the pool threads see the flag that Dispose
		/// sets, without taking a lock.
		/// </summary>
		private volatile bool disposed;

		public bool IsSupported { get { return HttpListener.IsSupported; } }

		public bool IsListening
		{
			get
			{
				// Dispose can close the listener on another thread between the null check and this
				// read; the catch reports that case as not listening.
				try { return !disposed && (listener?.IsListening ?? false); }
				catch (ObjectDisposedException) { return false; }
			}
		}

		public bool Link(string prefix)
		{
			if (disposed) { return false; }
			HttpListener created = new HttpListener();
			try
			{
				created.Prefixes.Add(prefix);
				created.Start();
			}
			catch (Exception ex)
			{
				// close() also copes with a listener that never started, so a failed Add or Start
				// still releases what was created.
				close(created);
				if (taken(ex))
				{
					onConsole?.Invoke("SOLNOTECHttpCws.Link(" + prefix + ") - in use: " + ex.Message);
					onDuplicate?.Invoke();
				}
				else
				{
					onConsole?.Invoke("SOLNOTECHttpCws.Link(" + prefix + ") - failed: " + ex.Message);
				}
				return false;
			}

			// The field is set only after Start succeeds, so IsListening and Dispose only ever see
			// a started listener.
			listener = created;
			// The lambda captures created rather than the field, so this thread keeps serving the
			// listener it was made for. IsBackground lets the process exit without waiting for it.
			acceptThread = new Thread(() => accept(created)) { IsBackground = true, Name = "SOLNOTECHttpCws " + prefix };
			acceptThread.Start();
			onConsole?.Invoke("SOLNOTECHttpCws.Link(" + prefix + ") - listening");
			return true;
		}

		// A port held elsewhere: an HttpListenerException other than access denied (5), or a
		// socket error saying the address is in use.
		private static bool taken(Exception ex)
		{
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				// The whole InnerException chain is walked, so a wrapped exception still counts as
				// a taken port.
				if (e is HttpListenerException hle && hle.ErrorCode != 5) { return true; }
				if (e is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse) { return true; }
			}
			return false;
		}

		private void accept(HttpListener owner)
		{
			while (!disposed)
			{
				HttpListenerContext context;
				try
				{
					// This blocks until a request arrives; the Stop and Close in Dispose make it
					// throw, which ends the loop through the check below.
					context = owner.GetContext();
				}
				catch (Exception ex)
				{
					// While still listening and not disposed, an error is logged and the loop
					// waits for the next request; otherwise the thread returns.
					if (!disposed && owner.IsListening) { onConsole?.Invoke("SOLNOTECHttpCws.accept - " + ex.Message); continue; }
					return;
				}
				// Each request runs on the thread pool, so a slow onRespondBody does not hold up
				// accepting further requests.
				ThreadPool.QueueUserWorkItem(_ => handle(context));
			}
		}

		private void handle(HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			try
			{
				if (context.Request.HttpMethod != "POST")
				{
					response.StatusCode = 405;
					response.Close();
					return;
				}

				string body;
				// The body is always read as UTF-8, whatever charset the request declares.
				using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				{
					body = reader.ReadToEnd();
				}

				Tuple<byte[], string> reply = onRespondBody?.Invoke(context.Request.Url.AbsolutePath, body);
				byte[] bytes = reply?.Item1 ?? new byte[0];
				response.StatusCode = 200;
				if (!string.IsNullOrEmpty(reply?.Item2)) { response.ContentType = reply.Item2; }
				// The length must be set before the write, because the headers go out with the
				// first bytes written.
				response.ContentLength64 = bytes.Length;
				response.OutputStream.Write(bytes, 0, bytes.Length);
				response.Close();
			}
			catch (Exception ex)
			{
				// After Dispose, errors come from the closed listener and are not reported; Abort
				// drops the connection rather than finishing a partial reply.
				if (!disposed) { onException?.Invoke("SOLNOTECHttpCws.handle", ex); }
				try { response.Abort(); } catch { }
			}
		}

		private static void close(HttpListener which)
		{
			// Each step has its own try, so Close still runs when Stop throws.
			try { if (which.IsListening) { which.Stop(); } } catch { }
			try { which.Close(); } catch { }
		}

		public void Dispose()
		{
			// The flag is set first, so the accept loop and the handlers treat errors raised by
			// the close that follows as shutdown.
			disposed = true;
			HttpListener old = listener;
			listener = null;
			if (old != null) { close(old); }
		}
	}
}
