/*
 * The identity, availability and polling fields every device model carries, with the console and
 * exception callbacks the framework hands it. isOn and state are the device's on and move state as
 * the controller shows them.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDevice
	{
		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string URL { get; set; } = string.Empty;
		public string Address { get; set; } = string.Empty;
		public string Manufacturer { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;
		public string FirmwareVersion { get; set; } = string.Empty;

		public bool hasPolling { get; set; }
		public int pollingSeconds { get; set; }
		public int pollingMin { get; set; }
		public int pollingMax { get; set; }

		public bool isAvailable { get; set; }
		public bool isInitialized { get; set; }
		public bool hasTransition { get; set; }
		public bool isOn { get; set; }
		public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.low;
		public DateTime lastSeen { get; set; } = DateTime.MinValue;

		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public SOLNOTECBaseDevice() { }

		/// <summary>
		/// Asks the device for its state; a device that reports its own changes has nothing to do.
		/// </summary>
		public virtual void pollingUpdate() { }
	}
}
