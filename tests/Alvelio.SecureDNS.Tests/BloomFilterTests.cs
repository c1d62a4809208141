/*
 * Exercises BloomFilterMonitor against the signed filter file that Support writes. Listed names
 * test true regardless of case. A tampered or deleted file still yields a filter, but one that
 * tests true for every name. The last test starts and stops one monitor across a present, then a
 * missing, then a present file, and expects ValueChanged each time.
 */
using System;
using System.IO;
using System.Threading;
using Alvelio.SecureDNS.DNSService;
using Csis.Utilities;
using Xunit;

namespace Alvelio.SecureDNS.Tests
{
	public class BloomFilterTests
	{
		/// <summary>
		/// Waits up to 5 s for the monitor's first loaded value, then stops the monitor and returns
		/// that value.
		/// </summary>
		static IBloomFilter<string> LoadedFilter()
		{
			var monitor = new BloomFilterMonitor();
			monitor.Start();
			var filter = monitor.CurrentValue(TimeSpan.FromSeconds(5));
			monitor.Stop();
			return filter;
		}

		[Fact]
		public void SignedFilterAnswersItsDomains()
		{
			Support.WriteSignedFilter("evil.example", "bad.example");
			var filter = LoadedFilter();
			Assert.True(filter.Test("evil.example"));
			// The filter was built from lower-case names, so a true result here shows that lookups
			// ignore case.
			Assert.True(filter.Test("Bad.Example"));
			Assert.False(filter.Test("good.example"));
		}

		[Fact]
		public void MissingOrTamperedFilterFallsBackToCheckingEveryName()
		{
			var signed = Support.WriteSignedFilter("evil.example");
			// Flips the lowest bit of the last byte. That byte lies in the RSA signature appended
			// after the payload, so signature checking must fail.
			signed[signed.Length - 1] ^= 1;
			File.WriteAllBytes(CommonAlvelioData.BloomFilterPath, signed);
			Assert.True(LoadedFilter().Test("good.example"));

			File.Delete(CommonAlvelioData.BloomFilterPath);
			Assert.True(LoadedFilter().Test("good.example"));
		}

		[Fact]
		public void FilterRestoredAfterBeingMissingIsLoadedAgain()
		{
			var signed = Support.WriteSignedFilter("evil.example");
			var monitor = new BloomFilterMonitor();
			var changed = new SemaphoreSlim(0);
			monitor.ValueChanged += (sender, args) => changed.Release();
			foreach (var present in new[] { true, false, true })
			{
				if (present)
				{
					File.WriteAllBytes(CommonAlvelioData.BloomFilterPath, signed);
				}
				else
				{
					File.Delete(CommonAlvelioData.BloomFilterPath);
				}
				monitor.Start();
				Assert.True(changed.Wait(5000));
				monitor.Stop();
			}
			// After the file is restored, the current value is the real filter again, so an
			// unlisted name tests false.
			Assert.False(monitor.CurrentValue().Test("good.example"));
		}
	}
}
