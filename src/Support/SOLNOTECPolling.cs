/*
 * Raises onTimedout every given number of seconds until disposed; exceptions from it go to
 * onException.
 */
using System;

namespace SOLNOTEC.Support
{
	public class SOLNOTECPolling : IDisposable
	{
		public bool lowPriority;
		public Action<string, Exception> onException;
		public Action onTimedout;

		private readonly object sync = new object();
		private SOLNOTECTimer timer;

		public void Start(int seconds)
		{
			// The new timer is built outside the lock and the old one is disposed after it, so
			// calling Start again replaces the schedule. lowPriority is read only here.
			SOLNOTECTimer created = new SOLNOTECTimer(tick, seconds, true, lowPriority);
			SOLNOTECTimer old;
			lock (sync)
			{
				old = timer;
				timer = created;
			}
			old?.Dispose();
		}

		private void tick()
		{
			// SOLNOTECTimer would drop a callback's exception; this catch passes it to onException
			// instead.
			try { onTimedout?.Invoke(); }
			catch (Exception ex) { onException?.Invoke("SOLNOTECPolling.onTimedout", ex); }
		}

		public void Dispose()
		{
			SOLNOTECTimer old;
			lock (sync)
			{
				old = timer;
				timer = null;
			}
			old?.Dispose();
		}
	}
}
