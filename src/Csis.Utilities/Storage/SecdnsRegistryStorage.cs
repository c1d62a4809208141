/*
 * Reads the secure DNS state that is kept under the product's SecDNS registry key: the time of the
 * last update, the DNS servers and suffix to use, and per-adapter flags and name server lists
 * under Adapters\<id>.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Csis.Utilities.DNS;
using Microsoft.Win32;

namespace Csis.Utilities.Storage
{
	public class NoSecdnsInfoFromService : Exception
	{
		public NoSecdnsInfoFromService(string message)
			: base(message)
		{
		}
	}

	public class SecdnsRegistryStorage
	{
		private const string SecdnsKey = @"HKEY_LOCAL_MACHINE\" + CommonAlvelioData.Registry.ProductKey + "SecDNS";

		public DateTime LastUpdated()
		{
			var lastUpdated = (string)Registry.GetValue(SecdnsKey, "LastUpdated", null);
			if (lastUpdated == null)
			{
				throw new NoSecdnsInfoFromService("no LastUpdated under " + SecdnsKey);
			}
			// The text is parsed with the invariant culture. A time carrying an offset or a Z is
			// converted to UTC.
			return DateTime.Parse(lastUpdated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
		}

		public DnsClientInfoBase DnsClientInfo()
		{
			// A missing server list becomes empty. If the whole SecDNS key is absent, GetValue
			// returns null instead of the empty default, so Suffix can be null.
			return new DnsClientInfoBase(Addresses(SecdnsKey, "DnsServers") ?? new List<IPAddress>(), (string)Registry.GetValue(SecdnsKey, "Suffix", string.Empty));
		}

		public bool HasSecureDnsEnabled(string adapterId)
		{
			// The ?? 0 covers a missing adapter key, where GetValue returns null. A value that is
			// not a DWORD makes the cast throw.
			return 0 != (int)(Registry.GetValue(AdapterKey(adapterId), "SecureDnsEnabled", 0) ?? 0);
		}

		public List<IPAddress> CachedNameservers(string adapterId)
		{
			// Unlike DnsClientInfo, this returns null when the value is absent, not an empty list.
			return Addresses(AdapterKey(adapterId), "CachedNameservers");
		}

		public IEnumerable<IPAddress> DhcpNameservers(string adapterId)
		{
			return Addresses(AdapterKey(adapterId), "DhcpNameservers");
		}

		private static string AdapterKey(string adapterId)
		{
			return SecdnsKey + @"\Adapters\" + adapterId;
		}

		private static List<IPAddress> Addresses(string key, string valueName)
		{
			var addresses = (string[])Registry.GetValue(key, valueName, null);
			// Each entry must be a valid address. One bad entry makes IPAddress.Parse throw
			// FormatException for the whole list.
			return addresses == null ? null : addresses.Select(IPAddress.Parse).ToList();
		}
	}
}
