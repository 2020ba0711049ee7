/*
 * The base of a client that links to a unit: it reports the devices it finds and the state of the
 * link through the callbacks the platform sets, and carries the unit's identity.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public Action onEnd;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action onInvalidLogin;
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public string Address { get; set; } = string.Empty;
		public string FirmwareVersion { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public bool isLinked { get; set; }
		public bool isCentigrade { get; set; }

		public SOLNOTECBaseActions() { }

		public virtual bool isOnline { get { return isLinked; } }

		public virtual void Dispose()
		{
			isLinked = false;
		}
	}
}
