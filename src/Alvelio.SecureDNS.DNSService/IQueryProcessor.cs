/*
 * Turns an incoming DNS message, with the client's address and transport protocol, into a reply
 * message.
 */
using System.Net;
using System.Net.Sockets;
using ARSoft.Tools.Net.Dns;

namespace Alvelio.SecureDNS.DNSService {
	public interface IQueryProcessor
	{
		DnsMessageBase ProcessQuery(DnsMessageBase message, IPAddress clientaddress, ProtocolType protocoltype);
	}
}
