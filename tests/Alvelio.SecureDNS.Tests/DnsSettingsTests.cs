/*
 * Tests how DnsClientMonitor picks DNS servers from the SecDNS registry key. When LastUpdated is
 * the current time, it uses the key's DnsServers and Suffix and raises Add, then only Change
 * events. When LastUpdated is an hour old, it uses the cached nameservers of adapters marked
 * SecureDnsEnabled. xUnit creates a new instance for each test, and Dispose deletes the SecDNS key
 * after each one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Alvelio.SecureDNS.DNSService;
using Csis.Utilities;
using Csis.Utilities.DNS;
using Xunit;

namespace Alvelio.SecureDNS.Tests
{
	public class DnsSettingsTests : IDisposable
	{
		public void Dispose()
		{
			Support.DeleteRegistry("SecDNS");
		}

		[Fact]
		public void FreshSecdnsSettingsAreUsedAndOnlyAChangeIsRaised()
		{
			// The "o" format writes a round-trip ISO 8601 timestamp in UTC.
			Support.WriteRegistry("SecDNS", "LastUpdated", DateTime.UtcNow.ToString("o"));
			Support.WriteRegistry("SecDNS", "DnsServers", new[] { "127.0.0.7", "127.0.0.8" });
			Support.WriteRegistry("SecDNS", "Suffix", "corp.example");
			var events = new BlockingCollection<ValueChangedEventArgs<IDnsClientInfo>>();
			var monitor = new DnsClientMonitor();
			monitor.ValueChanged += (sender, args) => events.Add(args);
			monitor.Start();
			try
			{
				Assert.True(events.TryTake(out var added, 5000));
				Assert.Equal(ValueChangedType.Add, added.Type);
				Assert.Equal(new[] { IPAddress.Parse("127.0.0.7"), IPAddress.Parse("127.0.0.8") }, added.Value.DNSServers);
				Assert.Equal("corp.example", added.Value.Suffix);
				// Once the first value is in, polls that see unchanged registry values must raise
				// nothing for 3 s.
				Assert.False(events.TryTake(out _, 3000));

				// Rewriting only the server list while the monitor runs must give a single Change
				// carrying the new list, not a Remove followed by an Add.
				Support.WriteRegistry("SecDNS", "DnsServers", new[] { "127.0.0.9" });
				Assert.True(events.TryTake(out var changed, 5000));
				Assert.Equal(ValueChangedType.Change, changed.Type);
				Assert.Equal(new[] { IPAddress.Parse("127.0.0.9") }, changed.Value.DNSServers);
			}
			finally
			{
				monitor.Stop();
			}
		}

		[Fact]
		public void StaleSecdnsSettingsGiveTheAdaptersServersCachedForSecureDnsAdapters()
		{
			Support.WriteRegistry("SecDNS", "LastUpdated", DateTime.UtcNow.AddHours(-1).ToString("o"));
			Support.WriteRegistry("SecDNS", "DnsServers", new[] { "127.0.0.7" });
			// Every adapter gets the flag and the same cached list, so whichever adapters the
			// monitor uses, each server should be 127.0.0.9. Assert.NotEmpty below keeps
			// Assert.All from passing on an empty list.
			foreach (var adapter in NetworkInterfaceHelper.NetworkInterfaces())
			{
				Support.WriteRegistry(@"SecDNS\Adapters\" + adapter.Id, "SecureDnsEnabled", 1);
				Support.WriteRegistry(@"SecDNS\Adapters\" + adapter.Id, "CachedNameservers", new[] { "127.0.0.9" });
			}
			var monitor = new DnsClientMonitor();
			monitor.Start();
			var servers = monitor.CurrentValue(TimeSpan.FromSeconds(5)).DNSServers;
			monitor.Stop();
			Assert.NotEmpty(servers);
			Assert.All(servers, server => Assert.Equal(IPAddress.Parse("127.0.0.9"), server));
		}
	}
}
