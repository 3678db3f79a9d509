/*
 * Network helpers: one-shot downloads, which addresses can reach which, and the text form of an
 * end point ("address:port", IPv6 in brackets).
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Ixrodor {
	public static class NetUtility {
		public static byte[] QueryUrl(string url) {
			try {
				using (var client = new WebClient()) {
					return client.DownloadData(url);
				}
			} catch (WebException ex) {
				Console.WriteLine("QueryUrl failed: {0}: {1}", url, ex.Message);
				return null;
			}
		}

		static int Scope(IPAddress address) {
			if (IPAddress.IsLoopback(address)) return 0;
			if (address.AddressFamily == AddressFamily.InterNetworkV6) {
				return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal ? 1 : 2;
			}
			byte[] b = address.GetAddressBytes();
			bool priv = b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
			return priv ? 1 : 2;
		}

		/// <summary>
		/// A loopback address reaches only loopback, a private one private or loopback, a public
		/// one any.
		/// </summary>
		public static bool AreConnectable(IPAddress from, IPAddress to) {
			return Scope(to) <= Scope(from);
		}

		public static string Serialize(IPEndPoint endPoint) {
			return endPoint.ToString();
		}

		public static IPEndPoint GetEndPoint(string text, bool resolve) {
			if (string.IsNullOrEmpty(text)) return null;
			int colon = text.LastIndexOf(':');
			int port;
			if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), out port) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort) return null;
			string host = text.Substring(0, colon).Trim('[', ']');
			IPAddress address;
			if (!IPAddress.TryParse(host, out address)) {
				if (!resolve) return null;
				try {
					address = Dns.GetHostAddresses(host)[0];
				} catch (Exception) {
					return null;
				}
			}
			return new IPEndPoint(address, port);
		}
	}
}
