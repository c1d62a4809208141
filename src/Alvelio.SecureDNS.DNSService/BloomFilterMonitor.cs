/*
 * Reloads the Bloom filter file, hashing it with MD5 and rebuilding the filter only when the hash
 * differs from the last loaded one. The bytes are verified by KeyCzarVerifier before they are
 * parsed. A missing file reschedules the base Timer to the retry interval and yields a
 * StaticBloomFilter(true). Other errors keep the current filter, or fall back to that static
 * filter when there is none.
 */
using Csis.Utilities;
using Csis.Utilities.Configuration;
using Csis.Utilities.Configuration.DebugFlags;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Alvelio.SecureDNS.DNSService
{
	public class BloomFilterMonitor : ValueMonitor<IBloomFilter<string>>
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(BloomFilterMonitor));

		/// <summary>
		/// Uppercase hex MD5 of the last loaded file; it is null until a load succeeds and after a
		/// missing file.
		/// </summary>
		private string hash = null;

		public BloomFilterMonitor()
			: base(CommonAlvelioData.SecDNS.BloomFilterCheckInterval)
		{
		}

		protected override IBloomFilter<string> TimerElapsed(IBloomFilter<string> current)
		{
			var stopWatch = Stopwatch.StartNew();
			try
			{
				using (var fs = File.Open(CommonAlvelioData.BloomFilterPath, FileMode.Open, FileAccess.Read))
				{
					var md5 = MD5.Create();

					var retVal = new StringBuilder();

					foreach (var b in md5.ComputeHash(fs))
					{
						retVal.Append(b.ToString("x2").ToUpper());
					}

					var fileHash = retVal.ToString();
					// Rewinds the stream because hashing read it to the end, and the byte read
					// below starts from the current position.
					fs.Position = 0;

					if (fileHash == hash)
						return current;

					if (string.IsNullOrWhiteSpace(hash))
					{
						_logger.DebugFormat("hash set to={0}", fileHash);
					}
					else
					{
						_logger.DebugFormat("hash has been changed, reloading bloomfilter");
					}
					var arr = new BinaryReader(fs).ReadBytes((int)fs.Length);
					var ibf = StringBloomFilter.CreateFilterFromByteArray(KeyCzarVerifier.Instance.Verify(arr));
					// The hash is stored only after verification and parsing succeed, so a
					// rejected file is hashed and tried again on the next check.
					hash = fileHash;
					return ibf;
				}
			}
			catch (FileNotFoundException ex)
			{
				_logger.InfoFormat("Could not find: {0}. Retrying in {1}.", ex.FileName, CommonAlvelioData.SecDNS.BloomFilterRetryInterval);
				// Clearing the hash forces a full reload once the file reappears, even if its
				// content is unchanged.
				hash = null;

				if (Timer != null)
					Timer.Change(CommonAlvelioData.SecDNS.BloomFilterRetryInterval, CommonAlvelioData.SecDNS.BloomFilterCheckInterval);

				return new StaticBloomFilter(true);
			}
			catch (KeyCzarVerifyException ex)
			{
				if (current != null)
				{
					_logger.Warn("Could not read updated bloomfilter, still using old filter", ex);
					return current;
				}
				else
				{
					_logger.Warn("Could not read bloomfilter. Reverting to no malicious domains.", ex);
					return new StaticBloomFilter(true);
				}
			}
			catch (Exception ex)
			{
				if (current != null)
				{
					_logger.Warn("Error reading the bloomfilter. Continuing with the old filter", ex);
					return current;
				}
				else
				{
					_logger.Warn("Error reading the bloomfilter. Reverting to no bloomfilter", ex);
					return new StaticBloomFilter(true);
				}
			}
			finally
			{
				stopWatch.Stop();
				CommonAlvelioData.Registry.TimingDebugKey.AssumeSet(() =>
				{
					_logger.DebugFormat("bloomfilter time={0}", stopWatch.Elapsed);
				});
			}
		}

		public override string ToString()
		{
			return $"Using file { this.hash } revision, INTERVAL: {this.InitalDueTime}ms";
		}
	}
}
