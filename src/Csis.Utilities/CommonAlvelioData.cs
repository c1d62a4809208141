/*
 * Holds process-wide settings: three paths and URLs read from the application config file, batch
 * and queue limits for log forwarding, timing and address constants for the secure DNS service,
 * and the registry names the storage classes build on.
 */
using System;
using System.Configuration;
using System.Net;
using System.Text.RegularExpressions;

namespace Csis.Utilities
{
	public static class CommonAlvelioData
	{
		/// <summary>
		/// These static fields are read once, when the class is first used. The AppSettings indexer
		/// returns null for a key that is absent from the config file, so a missing entry shows up
		/// as null here rather than as an error.
		/// </summary>
		public static string BloomFilterPath = ConfigurationManager.AppSettings["BloomFilterPath"];
		public static string BloomFilterPublicKeyPath = ConfigurationManager.AppSettings["BloomFilterPublicKeyPath"];
		public static string LogServerUrl = ConfigurationManager.AppSettings["LogServerUrl"];
		public const int ForwardBatchSize = 100;
		public const int ForwardQueueSize = 10000;

		public static class SecDNS
		{
			public static readonly TimeSpan LocalDNSTimeout = TimeSpan.FromSeconds(5);
			public static readonly TimeSpan DnsQueryTimeout = TimeSpan.FromSeconds(3);
			public static readonly TimeSpan SecDnsQueryTimeout = TimeSpan.FromSeconds(2);
			public static readonly TimeSpan BloomFilterCheckInterval = TimeSpan.FromMinutes(5);
			public static readonly TimeSpan BloomFilterRetryInterval = TimeSpan.FromSeconds(30);
			public static readonly TimeSpan DnsClientCheckInterval = TimeSpan.FromSeconds(2);
			public static readonly TimeSpan ServiceKeepAliveInterval = TimeSpan.FromMinutes(5);
			public static readonly TimeSpan AgentIdCheckInterval = TimeSpan.FromMinutes(1);
			public static readonly TimeSpan CheckLicenseInterval = TimeSpan.FromSeconds(10);
			public const string DomainSuffix = ".secdns.alvelio.com";
			/// <summary>
			/// The pattern is anchored only at the start, so any text that begins with this prefix
			/// matches, whatever follows it.
			/// </summary>
			public static readonly Regex VerifyTxtRecordRegex = new Regex("^alvelio-secdns-blocked");
			public static readonly IPAddress BlockedIp = IPAddress.Parse("0.0.0.0");
			public static readonly IPAddress BindAddress = IPAddress.Loopback;
			public const int LocalDNSListenerCount = 8;
		}

		public static class Registry
		{
			/// <summary>
			/// The trailing backslash lets callers append a subkey name directly, so ProductKey +
			/// "License" gives SOFTWARE\Alvelio\License.
			/// </summary>
			public const string ProductKey = @"SOFTWARE\Alvelio\";
			public const string DnsVerboseDebugKey = "DnsVerbose";
			public const string TimingDebugKey = "Timing";
		}
	}
}
