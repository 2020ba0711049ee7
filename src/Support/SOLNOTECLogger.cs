/*
 * Queues logged messages with a HH:mm:ss.fff time stamp and hands them, in order, to
 * displayMessage on a background thread. Messages logged while not started are dropped.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;

		private readonly object sync = new object();
		private PCQueue<string> queue;

		public void Start()
		{
			lock (sync)
			{
				if (queue != null) { return; }
				queue = new PCQueue<string>("SOLNOTECLogger", ThreadPriority.BelowNormal, 10000);
				queue.onDequeued = message => displayMessage?.Invoke(message);
			}
		}

		public void Stop()
		{
			PCQueue<string> old;
			lock (sync)
			{
				old = queue;
				queue = null;
			}
			old?.Stop(true);
		}

		public void Log(string message)
		{
			PCQueue<string> current = queue;
			current?.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
		}
	}
}
