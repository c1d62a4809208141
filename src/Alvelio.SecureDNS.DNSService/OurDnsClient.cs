/*
 * Thin subclass of the ARSoft DnsClient that exposes its Resolve method through the IDnsClient
 * interface, so callers can work with the interface type.
 */
using ARSoft.Tools.Net.Dns;
using System.Collections.Generic;
using System.Net;
using Csis.Utilities;
using log4net;
using System.Runtime.CompilerServices;

namespace Alvelio.SecureDNS.DNSService
{
	public class OurDnsClient : DnsClient, IDnsClient
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public OurDnsClient(IPAddress dnsServers, int queryTimeout)
			: base(dnsServers, queryTimeout)
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public OurDnsClient(List<IPAddress> dnsServers, int queryTimeout)
			: base(dnsServers, queryTimeout)
		{
		}

		/// <summary>
		/// Explicit implementation that forwards unchanged to the inherited DnsClient.Resolve.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		DnsMessage IDnsClient.Resolve(string questionName, RecordType recordType, RecordClass recordClass)
		{
			return base.Resolve(questionName, recordType, recordClass);
		}
	}
}
