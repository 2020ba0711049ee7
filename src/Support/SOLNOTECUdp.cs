/*
 * Finds the local IPv4 address that routes to a host, by connecting a UDP socket to it (which
 * sends nothing) and reading the socket's local end point. A loopback host gives 127.0.0.1.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
	public static class SOLNOTECUdp
	{
		public static string localAddressFor(string host, Action<string> console, Action<string, Exception> exception)
		{
			try
			{
				string name = (host ?? string.Empty).Trim();
				int colon = name.IndexOf(':');
				if (colon >= 0 && colon == name.LastIndexOf(':')) { name = name.Substring(0, colon); }

				IPAddress target;
				if (!IPAddress.TryParse(name, out target))
				{
					target = Dns.GetHostAddresses(name).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
					if (target == null) { throw new ArgumentException("no IPv4 address for " + name); }
				}

				if (IPAddress.IsLoopback(target)) { return "127.0.0.1"; }

				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					socket.Connect(target, 9);
					string local = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
					console?.Invoke("SOLNOTECUdp.localAddressFor(" + host + ") = " + local);
					return local;
				}
			}
			catch (Exception ex)
			{
				exception?.Invoke("SOLNOTECUdp.localAddressFor(" + host + ")", ex);
				return string.Empty;
			}
		}
	}
}
