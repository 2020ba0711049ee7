/*
 * Runs a callback once or repeatedly, first after the given seconds. Exceptions from the callback
 * are dropped, a run never overlaps the previous one (the next run is armed only after it ends),
 * and no run starts after Dispose returns. Dispose does not wait for a run in progress, so a
 * callback may dispose its own timer.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECTimer : IDisposable
	{
		private readonly object sync = new object();
		private readonly Action callback;
		private readonly TimeSpan interval;
		private readonly bool repeat;
		private readonly bool lowPriority;
		private readonly Timer timer;
		private bool disposed;

		public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool lowPriority)
		{
			this.callback = callback;
			this.interval = TimeSpan.FromSeconds(Math.Max(0d, seconds));
			this.repeat = repeat;
			this.lowPriority = lowPriority;
			lock (sync)
			{
				timer = new Timer(fire, null, Timeout.Infinite, Timeout.Infinite);
				timer.Change(interval, Timeout.InfiniteTimeSpan);
			}
		}

		private void fire(object state)
		{
			lock (sync)
			{
				if (disposed) { return; }
			}

			try { callback?.Invoke(); }
			catch { }

			lock (sync)
			{
				if (disposed || !repeat) { return; }
				timer.Change(interval, Timeout.InfiniteTimeSpan);
			}
		}

		public void Dispose()
		{
			lock (sync)
			{
				if (disposed) { return; }
				disposed = true;
				timer.Dispose();
			}
		}
	}
}
