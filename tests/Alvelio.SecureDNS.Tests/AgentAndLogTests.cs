/*
 * Checks two agent-side pieces against real machine state: the agent id kept in the registry, and
 * the log forwarder's delivery of block events to an HTTP log server on loopback. The first test
 * deletes its registry key in a finally block; the second points the static LogServerUrl at a
 * local HttpListener and closes the listener in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Alvelio.SecureDNS.DNSService;
using Csis.Utilities;
using Csis.Utilities.Configuration;
using Csis.Utilities.Licensing;
using Csis.Utilities.Logging;
using Csis.Utilities.Logging.StatsLog;
using Xunit;

namespace Alvelio.SecureDNS.Tests
{
	public class AgentAndLogTests
	{
		[Fact]
		public void AgentIdStoredEncryptedComesBackDecrypted()
		{
			// The stored value is base64 text of DPAPI ciphertext under machine scope, so the
			// monitor must decode it and unprotect it to give back agent-42.
			var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes("agent-42"), null, DataProtectionScope.LocalMachine);
			Support.WriteRegistry("Configuration", Keys.AgentId, Convert.ToBase64String(encrypted));
			try
			{
				var monitor = new AgentidMonitor(TimeSpan.FromMinutes(1));
				monitor.Start();
				Assert.Equal("agent-42", monitor.CurrentValue(TimeSpan.FromSeconds(5)));
				monitor.Stop();
			}
			finally
			{
				Support.DeleteRegistry("Configuration");
			}
		}

		[Fact]
		public async Task LogForwarderDeliversBlockEventsToTheLogServer()
		{
			// Binding to port 0 makes the OS pick a free port. The TCP listener is stopped at once
			// so that HttpListener can take the same port for its prefix.
			var port = new TcpListener(IPAddress.Loopback, 0);
			port.Start();
			CommonAlvelioData.LogServerUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/stats/";
			port.Stop();
			var logServer = new HttpListener();
			logServer.Prefixes.Add(CommonAlvelioData.LogServerUrl);
			logServer.Start();
			try
			{
				var forwarder = new LogForwarder(TimeSpan.FromMilliseconds(500), License.AlvelioFree, null, batchSize: 10, queueSize: 10, logQueueSize: 10);
				forwarder.Enqueue(new SecureDnsBlockEventStatsLog("agent-42", "www.evil.example"));
				forwarder.Enqueue(new SecureDnsBlockEventStatsLog("agent-42", "bad.example"));
				var request = logServer.GetContextAsync();
				// Task.WhenAny returns the request task only if a request arrives within 5 s;
				// otherwise the delay task wins and Assert.Same fails.
				Assert.Same(request, await Task.WhenAny(request, Task.Delay(5000)));
				var context = await request;
				var body = new StreamReader(context.Request.InputStream).ReadToEnd();
				context.Response.Close();
				// Both events arrive in one request, in enqueue order. Each event is tab-separated
				// fields, and events are joined by newlines with no trailing newline.
				Assert.Equal("SecureDnsBlockEvent\tagent-42\twww.evil.example\nSecureDnsBlockEvent\tagent-42\tbad.example", body);
			}
			finally
			{
				logServer.Close();
			}
		}
	}
}
