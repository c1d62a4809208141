/*
 * Declares the handler signature for notifications about blocked DNS requests.
 */
namespace Alvelio.SecureDNS.DNSService {
	public delegate void BlockedDnsEvent(object sender, BlockedDnsEventArgs blockedDnsEventArgs);
}
