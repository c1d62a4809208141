// Stand-in for ARSoft.Tools.Net 1.x (not served for .NET Framework): a DNS server on UDP port 53 (TCP is not served) handing each query to ProcessQuery.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ARSoft.Tools.Net.Dns
{
	public delegate DnsMessageBase ProcessQuery(DnsMessageBase message, IPAddress clientAddress, ProtocolType protocolType);

	public class DnsServer
	{
		private readonly IPAddress _bindAddress;
		private readonly int _udpListenerCount;
		private readonly ProcessQuery _processQuery;
		private volatile UdpClient _udp;

		public DnsServer(IPAddress bindAddress, int udpListenerCount, int tcpListenerCount, ProcessQuery processQuery)
		{
			_bindAddress = bindAddress;
			_udpListenerCount = udpListenerCount;
			_processQuery = processQuery;
		}

		public void Start()
		{
			_udp = new UdpClient(new IPEndPoint(_bindAddress, 53));
			for (var i = 0; i < _udpListenerCount; i++)
			{
				new Thread(Listen) { IsBackground = true }.Start(_udp);
			}
		}

		public void Stop()
		{
			var udp = _udp;
			_udp = null;
			udp.Close();
		}

		private void Listen(object udpClient)
		{
			var udp = (UdpClient)udpClient;
			while (udp == _udp)
			{
				try
				{
					var client = new IPEndPoint(IPAddress.Any, 0);
					var query = DnsMessage.Parse(udp.Receive(ref client));
					var answer = ((DnsMessage)_processQuery(query, client.Address, ProtocolType.Udp)).Encode();
					udp.Send(answer, answer.Length, client);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
