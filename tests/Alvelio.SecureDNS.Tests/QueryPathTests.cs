using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Alvelio.SecureDNS.DNSService;
using ARSoft.Tools.Net.Dns;
using Csis.Utilities;
using Xunit;

namespace Alvelio.SecureDNS.Tests
{
	public class QueryPathTests : IDisposable
	{
		static readonly IPAddress Upstream = IPAddress.Parse("127.0.0.2");
		static readonly IPAddress Site = IPAddress.Parse("192.0.2.1");
		/// <summary>
		/// Names the fake SecDNS lookup reports as blocked. falsepositive.example is in the filter
		/// but not in this list, so it acts as a filter false positive that must resolve normally.
		/// </summary>
		static readonly string[] SecdnsBlocked = { "evil.example", "host.corp.example" };

		public void Dispose()
		{
			Support.DeleteRegistry("SecDNS");
		}

		// The machine's DNS server and the SecDNS lookup: <domain><DomainSuffix> has a block A and TXT record, or is NXDOMAIN.
		static DnsMessageBase UpstreamAnswer(DnsMessageBase message, IPAddress client, System.Net.Sockets.ProtocolType protocol)
		{
			var query = (DnsMessage)message;
			var name = query.Questions[0].Name;
			var type = query.Questions[0].RecordType;
			// Turns the query itself into the response by clearing IsQuery, so the id and
			// questions carry over unchanged.
			query.IsQuery = false;
			if (name.EndsWith(CommonAlvelioData.SecDNS.DomainSuffix))
			{
				// Stripping the suffix recovers the listed name, so evil.example with DomainSuffix
				// appended is blocked. Unlisted names get NameError. A listed name asked for a
				// type other than A or TXT gets an empty answer with no error.
				if (!SecdnsBlocked.Contains(name.Replace(CommonAlvelioData.SecDNS.DomainSuffix, "")))
				{
					query.ReturnCode = ReturnCode.NameError;
				}
				else if (type == RecordType.A)
				{
					query.AnswerRecords.Add(new ARecord(name, 60, CommonAlvelioData.SecDNS.BlockedIp));
				}
				else if (type == RecordType.Txt)
				{
					query.AnswerRecords.Add(new TxtRecord(name, 60, "alvelio-secdns-blocked"));
				}
			}
			else if (name == "www.cname.example")
			{
				// The CNAME points at a listed name, so only following the chain reveals a block.
				query.AnswerRecords.Add(new CNameRecord(name, 60, "www.evil.example"));
				query.AnswerRecords.Add(new ARecord("www.evil.example", 60, Site));
			}
			else
			{
				query.AnswerRecords.Add(new ARecord(name, 60, Site));
			}
			return query;
		}

		static DnsMessage Ask(string name, RecordType type = RecordType.A)
		{
			return new DnsClient(CommonAlvelioData.SecDNS.BindAddress, 5000).Resolve(name, type, RecordClass.INet);
		}

		static void AssertSiteAnswer(string name, RecordType type = RecordType.A)
		{
			// Checks the last answer record, so for a CNAME chain the final A record counts. The
			// fake upstream answers A records for every type, so an AAAA query also expects an A
			// record here.
			Assert.Equal(Site, Assert.IsType<ARecord>(Ask(name, type).AnswerRecords.Last()).Address);
		}

		static void AssertBlockAnswer(string name, RecordType type = RecordType.A)
		{
			var block = Assert.Single(Ask(name, type).AnswerRecords);
			Assert.Equal(type, block.RecordType);
			Assert.Equal("evil.example", block.Name);
		}

		[Fact]
		public void QueriesAreForwardedAndListedNamesBlocked()
		{
			Support.WriteRegistry("SecDNS", "LastUpdated", DateTime.UtcNow.ToString("o"));
			Support.WriteRegistry("SecDNS", "DnsServers", new[] { Upstream.ToString() });
			Support.WriteRegistry("SecDNS", "Suffix", "corp.example");
			// host.corp.example is in both the filter and the SecDNS block list. The test still
			// expects it to resolve normally, with the registry Suffix set to corp.example.
			Support.WriteSignedFilter("evil.example", "falsepositive.example", "host.corp.example");
			// Two UDP listener threads and no TCP serve the fake upstream.
			var upstream = new DnsServer(Upstream, 2, 0, UpstreamAnswer);
			upstream.Start();

			var dnsClientMonitor = new DnsClientMonitor();
			var bloomFilterMonitor = new BloomFilterMonitor();
			var qp = new BloomFilterQueryProcessor(dnsClientMonitor, bloomFilterMonitor);
			var blocked = new List<string>();
			qp.BlockedDns += (sender, args) => blocked.Add(args.QuestionDomain);
			var server = new DnsServer(CommonAlvelioData.SecDNS.BindAddress, CommonAlvelioData.SecDNS.LocalDNSListenerCount, CommonAlvelioData.SecDNS.LocalDNSListenerCount, qp.ProcessQuery);
			server.Start();
			try
			{
				// Neither monitor has started, so the processor has no servers or filter yet and
				// answers ServerFailure.
				Assert.Equal(ReturnCode.ServerFailure, Ask("www.good.example").ReturnCode);
				dnsClientMonitor.Start();
				bloomFilterMonitor.Start();
				// Waits for both first values, so every query below sees the servers and the
				// filter.
				dnsClientMonitor.CurrentValue(TimeSpan.FromSeconds(5));
				bloomFilterMonitor.CurrentValue(TimeSpan.FromSeconds(5));

				AssertSiteAnswer("www.good.example");
				AssertBlockAnswer("www.evil.example");
				AssertBlockAnswer("www.evil.example", RecordType.Txt);
				AssertSiteAnswer("www.falsepositive.example");
				AssertBlockAnswer("www.cname.example");
				AssertSiteAnswer("www.cname.example", RecordType.Aaaa);
				AssertSiteAnswer("host.corp.example");
				Assert.Equal(new[] { "www.evil.example", "www.evil.example", "www.cname.example" }, blocked);
			}
			finally
			{
				server.Stop();
				upstream.Stop();
				dnsClientMonitor.Stop();
				bloomFilterMonitor.Stop();
			}
		}
	}
}
