/*
 * Watches one flag file, folder/name relative to the current directory, by polling once a
 * second. isSet tells whether the file exists; onChanged is raised when it appears or goes.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string, Exception> onException;

		private readonly object sync = new object();
		private readonly string path;
		private SOLNOTECTimer timer;
		private volatile bool set;
		private bool disposed;

		public SOLNOTECFileFlag(string folder, string name)
		{
			path = Path.Combine(Directory.GetCurrentDirectory(), folder ?? string.Empty, name ?? string.Empty);
		}

		public bool isSet { get { return set; } }

		public void Start()
		{
			// A flag already there at the start is reported like one that appears.
			poll();
			lock (sync)
			{
				if (disposed || timer != null) { return; }
				timer = new SOLNOTECTimer(poll, 1d, true, true);
			}
		}

		private void poll()
		{
			try
			{
				bool now = File.Exists(path);
				if (now == set) { return; }
				set = now;
				onChanged?.Invoke(now);
			}
			catch (Exception ex) { onException?.Invoke("SOLNOTECFileFlag.poll(" + path + ")", ex); }
		}

		public void Dispose()
		{
			SOLNOTECTimer old;
			lock (sync)
			{
				disposed = true;
				old = timer;
				timer = null;
			}
			old?.Dispose();
		}
	}
}
