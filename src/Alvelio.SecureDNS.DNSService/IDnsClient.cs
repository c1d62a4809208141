/*
 * Abstraction that resolves a name, record type and record class to a DNS message.
 */
using ARSoft.Tools.Net.Dns;

namespace Alvelio.SecureDNS.DNSService {
	public interface IDnsClient
	{
		DnsMessage Resolve(string name, RecordType recordType, RecordClass recordClass);
	}
}
