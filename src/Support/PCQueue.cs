/*
 * A producer/consumer queue with its own named background thread. Enqueued items are handed to
 * onDequeued one at a time in order; when capacity items are waiting the oldest is dropped.
 * Exceptions from onDequeued are dropped. Stop ends the thread, with or without the waiting items.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class PCQueue<T>
	{
		public Action<T> onDequeued;

		private readonly object sync = new object();
		private readonly Queue<T> items = new Queue<T>();
		private readonly int capacity;
		private readonly Thread worker;
		private bool stopping;

		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			this.capacity = capacity > 0 ? capacity : 1;
			worker = new Thread(run) { IsBackground = true, Name = name, Priority = priority };
			worker.Start();
		}

		public void Enqueue(T item)
		{
			lock (sync)
			{
				if (stopping) { return; }
				while (items.Count >= capacity) { items.Dequeue(); }
				items.Enqueue(item);
				Monitor.Pulse(sync);
			}
		}

		/// <summary>
		/// Ends the thread after the waiting items (drain) or dropping them, and waits for it
		/// unless called from the queue's own thread.
		/// </summary>
		public void Stop(bool drain)
		{
			lock (sync)
			{
				stopping = true;
				if (!drain) { items.Clear(); }
				Monitor.PulseAll(sync);
			}
			if (Thread.CurrentThread != worker) { worker.Join(); }
		}

		private void run()
		{
			while (true)
			{
				T item;
				lock (sync)
				{
					while (items.Count == 0 && !stopping) { Monitor.Wait(sync); }
					if (items.Count == 0) { return; }
					item = items.Dequeue();
				}

				try { onDequeued?.Invoke(item); }
				catch { }
			}
		}
	}
}
