/*
 * Declares an exception type with no members beyond those of Exception.
 */
using System;

namespace Alvelio.SecureDNS.DNSService
{
	public class BloomFilterMonitorNotStartedException : Exception
	{

	}
}
