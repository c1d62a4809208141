/*
 * Exposes primary and secondary DNS clients, a settable suffix and the DNS server addresses.
 */
using System.Collections.Generic;
using System.Net;

namespace Alvelio.SecureDNS.DNSService {
	public interface IDnsClientInfo
	{
		OurDnsClient DnsClient { get; }
		OurDnsClient SecDnsClient { get; }
		string Suffix {get; set;}

		List<IPAddress> DNSServers
		{
			get;
		}
	}
}
