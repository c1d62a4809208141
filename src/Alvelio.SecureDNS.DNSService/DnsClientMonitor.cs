/*
 * Periodically decides which upstream DNS settings the local server should use. If the SecDNS
 * service has written to its registry storage within the keep-alive interval, its DnsClientInfo is
 * taken as is. Otherwise, settings are built from the machine's network interfaces. Those settings
 * use registry-cached nameservers for adapters that have SecDNS enabled and the adapter's own DNS
 * list for all other adapters. Two fields remember the last state so that repeated timeouts and
 * unchanged per-adapter details are not logged again on every tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Csis.Utilities.DNS;
using System.Net.NetworkInformation;
using System.Net;
using System.Diagnostics;
using Csis.Utilities;
using Csis.Utilities.Storage;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Alvelio.SecureDNS.DNSService
{
	public class DnsClientMonitor : ValueMonitor<IDnsClientInfo>
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(DnsClientMonitor));

		private readonly SecdnsRegistryStorage _secdnsRegistry;

		/// <summary>
		/// True after a tick found the service silent. The offline and timeout messages are logged
		/// only on the first such tick, not on later ones.
		/// </summary>
		private bool _lastTimerElapsedHadNoSecdns = false;
		private String _lastDebugString;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DnsClientMonitor(SecdnsRegistryStorage secdnsRegistry = null)
			: base(CommonAlvelioData.SecDNS.DnsClientCheckInterval)
		{
			_secdnsRegistry = secdnsRegistry ?? new SecdnsRegistryStorage();
		}

		/// <summary>
		/// Returns the next value from the current one. A missing service is treated as a last
		/// update at DateTime.MinValue, which always counts as stale, so control falls through to
		/// the DHCP path. The result is always a new DnsClientInfo, built either from the DHCP data
		/// or from the service data.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override IDnsClientInfo TimerElapsed(IDnsClientInfo current)
		{
			DateTime lastUpdated;

			try
			{
				lastUpdated = _secdnsRegistry.LastUpdated();
			}
			catch (NoSecdnsInfoFromService e)
			{
				if (!_lastTimerElapsedHadNoSecdns)
				{
					Logger.DebugFormat(@"SecDNS service was offline when checking last updated time: {0}", e.Message);
				}
				lastUpdated = DateTime.MinValue;
			}

			if ((lastUpdated.Add(CommonAlvelioData.SecDNS.ServiceKeepAliveInterval) < DateTime.UtcNow))
			{
				if (!_lastTimerElapsedHadNoSecdns && lastUpdated != DateTime.MinValue)
				{
					Logger.WarnFormat(@"Timeout talking to SecDNS service. Last communication was {0} ago", DateTime.UtcNow - lastUpdated);
				}
				_lastTimerElapsedHadNoSecdns = true;
				var dc = BuildDnsClient(current);
				return new DnsClientInfo(dc); //Keep updated DHCP settings, but don't change since we don't have a  SecDNS update
			}
			_lastTimerElapsedHadNoSecdns = false;

			var fromService = _secdnsRegistry.DnsClientInfo();

			if (current == null || !current.Equals(fromService))
			{
				Logger.InfoFormat(@"Got info from service: {0}", fromService);
			}

			return new DnsClientInfo(fromService);
		}

		/// <summary>
		/// Pairs every server address with its adapter's DNS suffix and takes the first non-blank
		/// suffix, or an empty string if there is none. Fresh settings replace current ones when
		/// there are no current settings, or when they differ and contain at least one server. If
		/// the fresh list is empty but the current one has servers, a copy of the current settings
		/// is kept. In every other case, including equal settings, the fresh object is returned.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private DnsClientInfo BuildDnsClient(IDnsClientInfo current)
		{
			var dhcpServers = NetworkInterfaceHelper.NetworkInterfaces()
				.SelectMany(DnsServersForNetworkAdapter, (i, a) => new
						{
							Suf = i.GetIPProperties().DnsSuffix,
							Addr = a
						}).ToList();

			var dhcpServerList = dhcpServers.Select(n => n.Addr).ToList();
			var suffixes = dhcpServers.Where(n => !String.IsNullOrWhiteSpace(n.Suf)).Select(s => s.Suf);

			var ret = new DnsClientInfo(dhcpServerList, suffixes.FirstOrDefault() ?? string.Empty);

			if (current == null || (!current.Equals(ret) && ret.DNSServers.Any()))
			{
				Logger.InfoFormat("Got new settings from DHCP: {0}, replacing old: {1}", ret, current);
				return ret;
			}
			if (current.DNSServers.Any() && !ret.DNSServers.Any())
			{
				Logger.InfoFormat("DHCP retrieved no settings, sticking with old settings: {0}", current);
				return new DnsClientInfo(current.DNSServers, current.Suffix);
			}
			return ret;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private IEnumerable<IPAddress> DnsServersForNetworkAdapter(NetworkInterface a)
		{
			// For SecDNS adapters, the cached nameservers win. Registry DHCP nameservers are read
			// only when no cache exists, and an empty list is used when neither is available.
			if (_secdnsRegistry.HasSecureDnsEnabled(a.Id))
			{
				var registeredServers = _secdnsRegistry.CachedNameservers(a.Id);
				List<IPAddress> dhcpServers = null;
				if (registeredServers == null)
				{
					var dhcpNameservers = _secdnsRegistry.DhcpNameservers(a.Id);
					if (dhcpNameservers != null)
					{
						dhcpServers = dhcpNameservers.ToList();
					}
				}
				var ret = registeredServers ?? dhcpServers ?? new List<IPAddress>();
				var debugString = string.Format("Interface {0}: SecDNS servers: {1}; DHCP servers: {2}", a.Id,
					ret.ToString(@", "), dhcpServers.ToString(@", "));
				// _lastDebugString is shared across all adapters. With two SecDNS adapters, their
				// strings alternate, so both are logged on every tick.
				if (!debugString.Equals(_lastDebugString))
				{
					_lastDebugString = debugString;
					Logger.Debug(debugString);
				}
				return ret;
			}
			return NetworkInterfaceHelper.DnsServerList(a);
		}
	}
}
