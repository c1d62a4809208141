/*
 * Starts a DNS lookup through a supplied factory as soon as it is constructed, and lets the caller
 * later block on Value for the answer, with a stopwatch that times the lookup.
 */
using Csis.Utilities;
using Csis.Utilities.Configuration;
using Csis.Utilities.Configuration.DebugFlags;
using log4net;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ARSoft.Tools.Net.Dns;

namespace Alvelio.SecureDNS.DNSService
{
	public class AsyncLookup
	{
		#region fields

		private static readonly ILog _logger = LogManager.GetLogger(typeof(AsyncLookup));
		private Func<OurDnsClient, string, RecordType, RecordClass, Task<DnsMessage>> lookupFactory;

		private readonly Task<DnsMessage> _task;
		private readonly OurDnsClient _client;
		private readonly Stopwatch _stopWatch;

		#endregion fields

		public AsyncLookup(DnsQuestion question, OurDnsClient client, Func<OurDnsClient, string, RecordType, RecordClass, Task<DnsMessage>> lookupFactory)
		{
			_client = client;
			_stopWatch = Stopwatch.StartNew();

			this.lookupFactory = lookupFactory;

			_task =
				this.lookupFactory(client, question.Name, question.RecordType, question.RecordClass)
				.WithExceptionHandling(_logger);

			// The stopwatch stops on completion whether the task succeeded or faulted, so the
			// logged elapsed time covers only the lookup.
			_task.ContinueWith(res =>
			{
				_stopWatch.Stop();
			});
		}

		public DnsMessage Value()
		{
			// Waits the configured local DNS timeout plus 30 seconds, so a 5-second timeout gives
			// a 35-second wait.
			var waitSucceeded = _task.Wait(CommonAlvelioData.SecDNS.LocalDNSTimeout.Add(TimeSpan.FromSeconds(30)));

			if (waitSucceeded)
			{
				if (_task.Exception != null)
				{
					_logger.Error("got exception when getting dns response", _task.Exception);

					throw _task.Exception;
				}

				var resString = _task.Result != null ? BloomFilterQueryProcessor.DnsRecord2String(_task.Result) : "NULL";
				CommonAlvelioData.Registry.DnsVerboseDebugKey.AssumeSet(() => _logger.DebugFormat("async got answer '{0}' in '{1}'.", resString, _stopWatch.Elapsed));

				return _task.Result;
			}

			// Disposing a task that has not finished throws, which is swallowed here, and null is
			// returned instead of an answer.
			try
			{
				_task.Dispose();
			}
			catch { }
			_logger.DebugFormat("async request timeout");
			return null;
		}
	}
}
