/*
 * With no licence installed, the license monitor yields AlvelioFree, which lacks SecureDNS. The
 * service is started anyway, must leave loopback port 53 free to bind, and then stops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alvelio.SecureDNS.DNSService;
using Csis.Utilities.Licensing;
using Xunit;

namespace Alvelio.SecureDNS.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void WithoutLicenceTheServiceRunsWithPort53ClosedAndStops()
		{
			var licenseMonitor = new LicenseMonitor(TimeSpan.FromMinutes(1));
			licenseMonitor.Start();
			Assert.Same(License.AlvelioFree, licenseMonitor.CurrentValue(TimeSpan.FromSeconds(5)));
			Assert.False(licenseMonitor.CurrentValue().IsFeatureAvailable(Features.SecureDNS));
			licenseMonitor.Stop();

			var service = new AlvelioSecureDNS();
			service.Start();
			Thread.Sleep(2000);
			new UdpClient(new IPEndPoint(IPAddress.Loopback, 53)).Close();
			service.Stop(); // OnStop exits the process when the service's task does not end within 2 s
		}
	}
}
