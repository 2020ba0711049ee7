/*
 * Holds one controller device's identity fields and its channels, keyed and sorted by channel
 * index. The lookup helpers lock the channel map and return either one channel or a copied list.
 * nameOf builds the display name that the device adapters pass to HomematicDevice.establish.
 * Unreach reads the UNREACH flag from channel 0.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
	public class HomematicState
	{
		private string address = string.Empty;
		private string intface = string.Empty;
		private string type = string.Empty;
		private string name = string.Empty;
		private string firmware = string.Empty;
		private int version = 0;
		private bool deleted = false;
		/// <summary>
		/// Sorted by index, so channels() and ofType return channels in index order.
		/// </summary>
		private SortedDictionary<int, HomematicChannel> channelMap =
			new SortedDictionary<int, HomematicChannel>();

		public HomematicState() { }

		public string Address { get { return address; } set { address = value; } }
		public string Interface { get { return intface; } set { intface = value; } }
		public string Type { get { return type; } set { type = value; } }
		public string Name { get { return name; } set { name = value; } }
		public string Firmware { get { return firmware; } set { firmware = value; } }
		public int Version { get { return version; } set { version = value; } }
		public bool Deleted { get { return deleted; } set { deleted = value; } }

		public SortedDictionary<int, HomematicChannel> Channels
		{
			get { return channelMap; }
			private set { channelMap = value; }
		}

		/// <summary>
		/// If channel 0 or its UNREACH value is missing, the device counts as reachable.
		/// </summary>
		public bool Unreach
		{
			get
			{
				HomematicChannel hch = channel(0);
				if (hch == null) return false;
				return hch.getBool("UNREACH") ?? false;
			}
		}

		public override string ToString()
		{
			return string.Format(
				"{0}[{1}]=({2}){3}:{{{4}}}",
				Interface, Address, Type, Name, Channels.Count);
		}

		public HomematicChannel channel(int index)
		{
			// Returns null for an unknown index.
			lock (Channels)
				return Channels.TryGetValue(index, out HomematicChannel hchannel) ? hchannel : null;
		}

		public List<HomematicChannel> channels()
		{
			// Returns a copy, so callers can iterate it without holding the lock.
			lock (Channels)
				return Channels.Values.ToList();
		}

		public List<HomematicChannel> ofType(string type)
		{
			lock (Channels)
				return Channels.Values.Where(hch => hch.Type == type).ToList();
		}

		public HomematicChannel next(HomematicChannel c, string type)
		{
			// Only the channel right after c is checked. For c at index 3, it returns channel 4
			// when that channel's type matches, and null otherwise.
			HomematicChannel next = channel(c.Index + 1);
			return next != null &&
				next.Type == type ? next : null;
		}

		/// <summary>
		/// The serial number is the device address, which every channel address starts with.
		/// </summary>
		public string getSerial()
		{
			return Address;
		}

		public string nameOf(HomematicChannel c, bool several)
		{
			string cname = (c.Name ?? string.Empty).Trim();
			// A channel's own name is used unless it is blank, ends in ':index' or equals the
			// device name.
			if (cname != string.Empty &&
				!cname.EndsWith(":" + c.Index) &&
				cname != Name) return cname;
			string sname = (Name ?? string.Empty).Trim();
			// For example, a device named Hall with several true and channel 2 unnamed gives
			// 'Hall(2)'. Without a device name, Type@Address is used instead.
			if (sname == string.Empty) sname = Type + "@" + Address;
			if (!several) return sname;
			return sname + "(" + c.Index + ")";
		}
	}
}
