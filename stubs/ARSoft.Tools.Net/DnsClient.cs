// Stand-in for ARSoft.Tools.Net 1.x (not served for .NET Framework): a recursive query over UDP to each server in turn.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ARSoft.Tools.Net.Dns
{
	public class DnsClient
	{
		private readonly List<IPAddress> _servers;
		private readonly int _queryTimeout;

		public DnsClient(IPAddress dnsServer, int queryTimeout)
			: this(new List<IPAddress> { dnsServer }, queryTimeout)
		{
		}

		public DnsClient(List<IPAddress> dnsServers, int queryTimeout)
		{
			_servers = dnsServers;
			_queryTimeout = queryTimeout;
		}

		public DnsMessage Resolve(string name, RecordType recordType, RecordClass recordClass)
		{
			var query = new DnsMessage { TransactionID = (ushort)new Random().Next(ushort.MaxValue), IsRecursionDesired = true };
			query.Questions.Add(new DnsQuestion(name, recordType, recordClass));
			var data = query.Encode();
			// Unlike the library, which repeats the query over TCP when a UDP answer is truncated,
			// this stub returns a truncated answer as it came.
			foreach (var server in _servers)
			{
				using (var udp = new UdpClient(server.AddressFamily))
				{
					udp.Client.ReceiveTimeout = _queryTimeout;
					try
					{
						udp.Send(data, data.Length, new IPEndPoint(server, 53));
						var answer = new DnsMessage();
						while (answer.TransactionID != query.TransactionID || answer.IsQuery)
						{
							var from = new IPEndPoint(server, 0);
							answer = DnsMessage.Parse(udp.Receive(ref from));
						}
						return answer;
					}
					catch (SocketException)
					{
					}
				}
			}
			return null;
		}
	}
}
