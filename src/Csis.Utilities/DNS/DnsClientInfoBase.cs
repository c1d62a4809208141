/*
 * Describes a DNS setup as an ordered list of server addresses plus a suffix, with value equality
 * so that monitors can tell whether it really changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Csis.Utilities.DNS
{
	public class DnsClientInfoBase
	{
		protected TimeSpan _queryTimeOut;

		public DnsClientInfoBase(List<IPAddress> dnsServers, string suffix)
		{
			DNSServers = dnsServers;
			Suffix = suffix;
		}

		public List<IPAddress> DNSServers { get; private set; }
		public string Suffix { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as DnsClientInfoBase;
			// SequenceEqual compares the lists in order, so the same servers listed in a different
			// order count as a different setup.
			return other != null && Suffix == other.Suffix && DNSServers.SequenceEqual(other.DNSServers);
		}

		public override int GetHashCode()
		{
			// Equal lists always have equal counts, so hashing by the count stays consistent with
			// Equals. Setups with the same number of servers collide, however.
			return DNSServers.Count;
		}

		public override string ToString()
		{
			// This uses the ToString(separator) extension, which writes "none" for a null list.
			return string.Format("DNS servers: {0}; suffix: {1}", DNSServers.ToString(", "), Suffix);
		}
	}
}
