/*
 * Holds a list of upstream DNS servers, a suffix and two timeouts, and builds resolver clients
 * from them. One client uses the ordinary query timeout and the other uses the SecDNS timeout.
 * Both clients target the same server list. The two-argument and copy constructors take both
 * timeouts from CommonAlvelioData.SecDNS, so only the four-argument constructor sets custom
 * timeouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using log4net;
using ARSoft.Tools.Net.Dns;
using Csis.Utilities.DNS;
using Csis.Utilities.Configuration.DebugFlags;
using Csis.Utilities;
using Csis.Utilities.Storage;
using System.Runtime.CompilerServices;

namespace Alvelio.SecureDNS.DNSService
{
	public class DnsClientInfo : DnsClientInfoBase, IDnsClientInfo
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(DnsClientInfo));

		/// <summary>
		/// Timeout for SecDnsClient. _queryTimeOut is inherited from DnsClientInfoBase and is set
		/// next to it in the constructor.
		/// </summary>
		private TimeSpan _secdnsTimeout;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DnsClientInfo(List<IPAddress> dnsServers, string suffix)
			: this(dnsServers, suffix, CommonAlvelioData.SecDNS.DnsQueryTimeout, CommonAlvelioData.SecDNS.SecDnsQueryTimeout)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DnsClientInfo(DnsClientInfoBase dnsClientInfo)
			: this(dnsClientInfo.DNSServers, dnsClientInfo.Suffix)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DnsClientInfo(List<IPAddress> dnsServers, string suffix, TimeSpan queryTimeout, TimeSpan secdnsTimeout)
			: base(dnsServers, suffix)
		{
			_queryTimeOut = queryTimeout;
			_secdnsTimeout = secdnsTimeout;
		}

		public OurDnsClient DnsClient
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// The TimeSpan is truncated to whole milliseconds, as OurDnsClient expects an int.
				// Each access to this property builds a new client.
				var to = (Int32)_queryTimeOut.TotalMilliseconds;
				DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey,
					() => Logger.DebugFormat(@"Creating DNS client with servers {0}, and timeout {1}ms",
						String.Join(", ", DNSServers), to));
				return new OurDnsClient(DNSServers, to);
			}
		}

		public OurDnsClient SecDnsClient
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				var to = (Int32)_secdnsTimeout.TotalMilliseconds;
				DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey,
					() => Logger.DebugFormat(@"Creating SecDNS client with servers {0}, and timeout {1}ms",
						String.Join(", ", DNSServers), to));
				return new OurDnsClient(DNSServers, to);
			}
		}

		/// <summary>
		/// Explicit interface members forward to the inherited Suffix and DNSServers, so the
		/// interface sees the same state as the base class.
		/// </summary>
		string IDnsClientInfo.Suffix { [MethodImpl(MethodImplOptions.NoInlining)] get { return Suffix; } [MethodImpl(MethodImplOptions.NoInlining)] set { Suffix = value; } }
		List<IPAddress> IDnsClientInfo.DNSServers { [MethodImpl(MethodImplOptions.NoInlining)] get { return DNSServers; } }
	}
}
