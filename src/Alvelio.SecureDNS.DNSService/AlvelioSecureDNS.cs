/*
 * Hosts the local DNS server as a Windows service. OnStart runs the server on a task, handing it a
 * shared reset event, and adds a continuation that calls OnStop if the task ends before a stop was
 * requested. OnStop sets the event and then waits for the task.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Csis.Utilities;
using log4net;

namespace Alvelio.SecureDNS.DNSService {
	public class AlvelioSecureDNS : ServiceBase {
		private static readonly ILog Log = LogManager.GetLogger(typeof (AlvelioSecureDNS));

		private Task dnsTask;
		private readonly ManualResetEventSlim resetEvent;
        private Task awaitTask;
		private bool stopped;
		private IContainer components;

		public AlvelioSecureDNS()
		{
			resetEvent = new ManualResetEventSlim(false);
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			// On a repeated start, signal the old server and wait for its continuation before
			// launching another.
			if(dnsTask != null)
			{
				Log.Info("Already running");
				resetEvent.Set();
				awaitTask.Wait();
			}
			dnsTask = Task.Factory.StartNew(new LocalDnsServer(resetEvent).Start).WithExceptionHandling(Log.DefaultExceptionLogger(),
			                                                                                            (a) => Log.WarnFormat("dnsTask Status is {0}", a));
			awaitTask = dnsTask.ContinueWith((a) => {
			                                 	Log.WarnFormat("dnsTask Status is {0}", a.Status);
			                                 	if (!stopped)
			                                 		OnStop();
			                                 });
		}

		protected override void OnStop()
		{
			stopped = true;
			resetEvent.Set();
			try {
				// Waits two seconds; if the task is still running, the process exits with code -1,
				// and a faulted task's exception is logged at debug level.
				if (!dnsTask.Wait(TimeSpan.FromSeconds(2)))
					System.Environment.Exit(-1);
			}
			catch (Exception ex)
			{
				Log.Debug("Problem while stopping", ex);
			}
		}

		/// <summary>
		/// Lets a console host start the service without going through the service controller.
		/// </summary>
		public void Start()
		{
			OnStart(null);
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			ServiceName = "AlvelioSecureDNS";
		}

		#endregion
	}
}
