/*
 * Forwards block events to a log server. Any thread may enqueue events into a bounded queue under
 * a lock. A one-shot timer then posts up to one batch at a time as newline-separated lines, and
 * re-arms itself after each attempt, so sends never overlap. Events leave the queue only after a
 * successful upload. After a WebException they stay queued for the next round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Csis.Utilities.Licensing;
using Csis.Utilities.Logging.StatsLog;
using log4net;

namespace Csis.Utilities.Logging
{
	public class LogForwarder
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(LogForwarder));

		private readonly Queue<SecureDnsBlockEventStatsLog> _queue = new Queue<SecureDnsBlockEventStatsLog>();
		private readonly TimeSpan _interval;
		private readonly Uri _logServer;
		private readonly int _batchSize;
		private readonly int _queueSize;
		private readonly Timer _timer;

		public LogForwarder(TimeSpan interval, License license, Uri logServer, int batchSize, int queueSize, int logQueueSize)
		{
			_interval = interval;
			// A null logServer falls back to the configured URL. If that setting is missing too,
			// the Uri constructor throws on null.
			_logServer = logServer ?? new Uri(CommonAlvelioData.LogServerUrl);
			_batchSize = batchSize;
			_queueSize = queueSize;
			// An infinite period makes the timer fire only once. Send re-arms it, so the next wait
			// starts after the previous upload ends.
			_timer = new Timer(Send, null, interval, Timeout.InfiniteTimeSpan);
		}

		public void Enqueue(SecureDnsBlockEventStatsLog statsLog)
		{
			lock (_queue)
			{
				// At capacity, new events are dropped and logged, and the events already queued
				// are kept.
				if (_queue.Count < _queueSize)
				{
					_queue.Enqueue(statsLog);
				}
				else
				{
					Logger.WarnFormat("Log queue is full, dropping {0}", statsLog);
				}
			}
		}

		private void Send(object state)
		{
			List<SecureDnsBlockEventStatsLog> batch;
			lock (_queue)
			{
				// Take reads the oldest events without removing them, so nothing is lost if the
				// upload fails.
				batch = _queue.Take(_batchSize).ToList();
			}
			try
			{
				if (batch.Any())
				{
					using (var client = new WebClient())
					{
						// Each event becomes one line, built from its ToString.
						client.UploadString(_logServer, string.Join("\n", batch));
					}
					lock (_queue)
					{
						// Removing the same count from the front drops exactly the sent events.
						// This holds because only Send removes items, and Enqueue only appends at
						// the back while the upload runs.
						batch.ForEach(_ => _queue.Dequeue());
					}
				}
			}
			catch (WebException e)
			{
				Logger.Warn("Could not send logs to " + _logServer + ", keeping them queued", e);
			}
			// The timer is re-armed after both success and WebException, so sending retries every
			// interval.
			_timer.Change(_interval, Timeout.InfiniteTimeSpan);
		}
	}
}
