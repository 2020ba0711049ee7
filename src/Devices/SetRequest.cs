/*
 * The items of the client's two queues: a SetRequest is one write (a value, a paramset or a program
 * run) for the write worker, and a DatapointEvent is one value an interface reported through the
 * callback, for the event worker.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
	public class SetRequest
	{
		private HomematicInterface iface;
		private string channelAddress;
		private string valueKey;
		private object valueData;
		private Dictionary<string, object> paramset;
		private string programId;

		public HomematicInterface target() { return iface; }
		public void target(HomematicInterface value) { iface = value; }
		public string address() { return channelAddress; }
		public void address(string value) { channelAddress = value; }
		public string key() { return valueKey; }
		public void key(string value) { valueKey = value; }
		public object data() { return valueData; }
		public void data(object value) { valueData = value; }
		public Dictionary<string, object> values() { return paramset; }
		public void values(Dictionary<string, object> value) { paramset = value; }
		public string program() { return programId; }
		public void program(string value) { programId = value; }

		public override string ToString()
		{
			if (programId != null) return "program " + programId;
			if (paramset != null) return string.Format("{0} {1} paramset of {2}", iface?.Name, channelAddress, paramset.Count);
			return string.Format("{0} {1} {2} = {3}", iface?.Name, channelAddress, valueKey, valueData);
		}
	}

	public class DatapointEvent
	{
		private readonly string id;
		private readonly string channelAddress;
		private readonly string valueKey;
		private readonly object valueData;

		public DatapointEvent(string interfaceId, string address, string key, object value)
		{
			id = interfaceId ?? string.Empty;
			channelAddress = address ?? string.Empty;
			valueKey = key ?? string.Empty;
			valueData = value;
		}

		public string interfaceId() { return id; }
		public string address() { return channelAddress; }
		public string key() { return valueKey; }
		public object value() { return valueData; }
	}
}
