/*
 * Lists the network interfaces that are up and are not loopback, and reads the DNS server
 * addresses configured on one of them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Csis.Utilities.DNS
{
	public static class NetworkInterfaceHelper
	{
		public static IEnumerable<NetworkInterface> NetworkInterfaces()
		{
			// The interface snapshot is taken when this method is called. The Where filter runs
			// only when the result is enumerated.
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
		}

		public static IEnumerable<IPAddress> DnsServerList(NetworkInterface networkInterface)
		{
			return networkInterface.GetIPProperties().DnsAddresses;
		}
	}
}
