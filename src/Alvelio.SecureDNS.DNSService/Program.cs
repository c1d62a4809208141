/*
 * Entry point that sets up log4net logging, trims memory, enables registry debug flags and logs
 * unhandled exceptions as fatal. Without a debugger attached, it hands the service to the service
 * controller; with one attached, it starts the service in-process and blocks the main thread
 * indefinitely.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Csis.Utilities;
using log4net;

namespace Alvelio.SecureDNS.DNSService {
    public static class Program {
        private static readonly ILog Log = LogManager.GetLogger(typeof (Program));

        public static void Main()
        {
            Log4NetSetup.Setup("Alvelio.SecureDNS.DNSService.log4net.config", false);
            MemoryCleaner.MinimizeFootprint();
            Csis.Utilities.Configuration.DebugFlags.DebugFlagsCtrl.UseRegistryDebugFlags();
            AppDomain.CurrentDomain.UnhandledException += (a, e) =>
            	{
            		var ex = (Exception) e.ExceptionObject;
            		Log.Fatal("Unhandled Exception", ex);
            	};
            if(!System.Diagnostics.Debugger.IsAttached) {
                var servicesToRun = new ServiceBase[] {new AlvelioSecureDNS()};

                ServiceBase.Run(servicesToRun);
			}
          	else
            {
            	var dns = new AlvelioSecureDNS();
            	dns.Start();
            	Log.DebugFormat("Press enter to stop");
            	// Sleeps forever so the process stays alive while the server runs on its
            	// thread-pool task.
            	Thread.Sleep(Timeout.Infinite);
            	dns.Stop();
            }
        }
    }
}
