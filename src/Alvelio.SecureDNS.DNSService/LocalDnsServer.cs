/*
 * Runs the local DNS server and starts or stops it according to whether the current license has
 * the SecureDNS feature. The constructor starts the agent-id and license monitors. Start then
 * loops, waiting one license-check interval on the stop event between rounds. When the license
 * allows it, Start builds fresh bloom-filter and DNS-client monitors and a query processor, then
 * binds the server to that processor. When the license is withdrawn, it tears them down. Changes
 * to the DNS client settings restart the server. Blocked queries are forwarded as stats logs
 * through a LogForwarder, which exists only while the license has RemoteLogging. _addStatObj
 * serializes enqueuing against replacement of the forwarder.
 */
using System;
using System.Threading;
using log4net;
using ARSoft.Tools.Net.Dns;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Diagnostics;
using Csis.Utilities;
using Csis.Utilities.Licensing;
using Csis.Utilities.Configuration;
using Csis.Utilities.Logging;
using Csis.Utilities.Logging.StatsLog;
using Csis.Utilities.DNS;
using Csis.Utilities.Configuration.DebugFlags;
using System.Runtime.CompilerServices;

namespace Alvelio.SecureDNS.DNSService
{
	public class LocalDnsServer
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(LocalDnsServer));

		private DnsServer _dnsServer;
		private readonly ManualResetEventSlim _stopEvent;
		private readonly LicenseMonitor _licenseMonitor;
		private BloomFilterMonitor _bloomFilterMonitor;
		private DnsClientMonitor _dnsClientMonitor;
		private IQueryProcessor _qp;
		private LogForwarder _logForwarder;
		private readonly Object _addStatObj = new Object();
		private Boolean? _licensed = null;
		private AgentidMonitor _agentidMonitor;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LocalDnsServer(ManualResetEventSlim stopEvent)
		{
			_stopEvent = stopEvent;
			_agentidMonitor = new AgentidMonitor(CommonAlvelioData.SecDNS.AgentIdCheckInterval);
			_agentidMonitor.Start(); 
			_licenseMonitor = new LicenseMonitor(CommonAlvelioData.SecDNS.CheckLicenseInterval);
			_licenseMonitor.ValueChanged += LicenseChangedHandler;
			_licenseMonitor.Start();
			_dnsClientMonitor = new DnsClientMonitor();
			_bloomFilterMonitor = new BloomFilterMonitor();
			// These instances are not started. Start replaces them with started ones before any
			// server is created.
			_qp = new BloomFilterQueryProcessor(_dnsClientMonitor, _bloomFilterMonitor);
		}

		/// <summary>
		/// Blocks the caller until the stop event is set. On exit it calls Stop, so the server and
		/// monitors are shut down even when only the event was signalled.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start()
		{
			_stopEvent.Reset();
			MemoryCleaner.MinimizeFootprint();

			Boolean keepGoing = true;
			int counter = 0;
			while (keepGoing)
			{
				Boolean running = IsLicensed();
				if (running && _dnsServer == null)
				{
					_bloomFilterMonitor = new BloomFilterMonitor();
					_bloomFilterMonitor.Start();
					_dnsClientMonitor = new DnsClientMonitor();
					_dnsClientMonitor.ValueChanged += _dnsClientMonitor_ValueChanged;
					_dnsClientMonitor.Start();
					// _qp must be assigned before StartServer, because the server is constructed
					// with _qp.ProcessQuery.
					var qp = new BloomFilterQueryProcessor(_dnsClientMonitor, _bloomFilterMonitor);
					qp.BlockedDns += qp_BlockedDns;
					_qp = qp;
					StartServer();
				}
				else if (!running && _dnsServer != null)
				{
					StopServer();
					if (_bloomFilterMonitor != null)
					{
						_bloomFilterMonitor.Stop();
					}

					if (_dnsClientMonitor != null)
					{
						_dnsClientMonitor.ValueChanged -= _dnsClientMonitor_ValueChanged;
						_dnsClientMonitor.Stop();
					}

					_bloomFilterMonitor = null;
					_dnsClientMonitor = null;
					_qp = null;
				}
				else if (counter % 60 == 0)
				{
					MemoryCleaner.FlushMemory();
				}
				keepGoing = !_stopEvent.Wait(CommonAlvelioData.SecDNS.CheckLicenseInterval);
				if (!keepGoing)
				{
					Logger.DebugFormat("Main: Should stop is True, but refreshing license.");
				}
				counter++;
			}
			Logger.DebugFormat("Main: Everything OK. Exiting...");
			Stop();
		}

		/// <summary>
		/// Only Change events trigger a restart. A failed stop/start pair is retried every 500 ms
		/// with no limit. Note that StartServer itself exits the process on a SocketException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void _dnsClientMonitor_ValueChanged(Object sender, ValueChangedEventArgs<IDnsClientInfo> args)
		{
			if (args.Type == ValueChangedType.Change)
			{
				var stopWatch = Stopwatch.StartNew();
				var assigned = false;
				Logger.DebugFormat("DNS client setting changed. New value: {0}", args.Value);
				while (!assigned)
				{
					try
					{
						StopServer();
						StartServer();
						assigned = true;
					}
					catch (Exception e)
					{
						Logger.Error("Server Reset Failed", e);
						assigned = false;
						Thread.Sleep(500);
					}
				}
				stopWatch.Stop();
				DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => Logger.DebugFormat("Query processor server reset, took {0}", stopWatch.Elapsed));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void qp_BlockedDns(Object sender, BlockedDnsEventArgs args)
		{
			// The same lock as LicenseChangedHandler, so _logForwarder cannot be swapped between
			// the null check and Enqueue.
			lock (_addStatObj)
			{
				if (_logForwarder != null && _agentidMonitor.HasValue())
				{
					_logForwarder.Enqueue(new SecureDnsBlockEventStatsLog(_agentidMonitor.CurrentValue(), args.QuestionDomain));
				}
				else
				{
					Logger.WarnFormat(@"Unable to send log with log forwarder: LogForwarder = {0}, Has agent id={1}, question={2}", _logForwarder, _agentidMonitor.HasValue(), args.QuestionDomain);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartServer()
		{
			_dnsServer = new DnsServer(CommonAlvelioData.SecDNS.BindAddress, CommonAlvelioData.SecDNS.LocalDNSListenerCount, CommonAlvelioData.SecDNS.LocalDNSListenerCount, _qp.ProcessQuery);
			try
			{
				_dnsServer.Start();
			}
			catch (SocketException e)
			{
				Logger.Fatal("Unable to start DNS server. Another application might be using port 53.", e);
				Environment.Exit(-1);
			}			
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopServer()
		{
			if (_dnsServer != null) 
			{ 
				_dnsServer.Stop(); 
				_dnsServer = null; 
			}
		}

		/// <summary>
		/// Returns whether the current license offers SecureDNS, and false while no license is
		/// known. _licensed keeps the previous answer for logging. For example, a first call with
		/// no license goes null → false and logs both messages, while later false → false calls log
		/// only "No License".
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Boolean IsLicensed()
		{
			Boolean ret;

			if (_licenseMonitor.HasValue())
			{
				var l = _licenseMonitor.CurrentValue();
				ret = l.IsFeatureAvailable(Features.SecureDNS);
			}
			else
			{
				if (!_licensed.HasValue || !_licensed.Value)
				{
					Logger.DebugFormat("IsLicensed: No License.");
				}
				ret = false;
			}

			if (!_licensed.HasValue || _licensed.Value != ret)
			{
				Logger.DebugFormat(@"IsLicensed changed: {0} => {1}", _licensed, ret);
			}

			_licensed = ret;
			return ret;
		}

		/// <summary>
		/// Can run twice: once from outside, which sets the event, and again when Start's loop
		/// ends. The null checks and resets make the second run do nothing for the server and
		/// monitors.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Stop()
		{
			_stopEvent.Set();
			if (_dnsServer != null) { _dnsServer.Stop(); }
			_dnsServer = null;
			if (_agentidMonitor != null) { _agentidMonitor.Stop(); }
			_agentidMonitor = null;
			if (_bloomFilterMonitor != null) { _bloomFilterMonitor.Stop(); }
			if (_dnsClientMonitor != null) { _dnsClientMonitor.Stop(); }
			_bloomFilterMonitor = null;
			_dnsClientMonitor = null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LicenseChangedHandler(Object sender, ValueChangedEventArgs<License> args)
		{
			lock (_addStatObj)
			{
				// A Remove event, or a license without RemoteLogging, clears the forwarder.
				// Otherwise a new forwarder is created on every change, bound to that license.
				// Debug flags are switched on only if the license also has the DebugFlags feature.
				if (args.Type != ValueChangedType.Remove && args.Value.IsFeatureAvailable(Features.RemoteLogging))
				{
					_logForwarder = new LogForwarder(TimeSpan.FromSeconds(3), args.Value, null, batchSize:CommonAlvelioData.ForwardBatchSize, queueSize:CommonAlvelioData.ForwardQueueSize, logQueueSize:10);
					if (args.Value.IsFeatureAvailable(Features.DebugFlags))
					{
						Logger.DebugFormat(@"License allows debug flags, so allowing debugging flags through license");
						DebugFlagsCtrl.UseAllSet(true);
					}
				}
				else
				{
					Logger.DebugFormat(@"License changed to {0}, disabling log forwarder: {1}", args.Type, args.Value);
					_logForwarder = null;
				}
			}
		}
	}

}
