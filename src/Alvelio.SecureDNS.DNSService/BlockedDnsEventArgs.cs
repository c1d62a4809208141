/*
 * Immutable event payload that carries the domain name of a query which was blocked, as raised by
 * the query processor and handled in LocalDnsServer.
 */
using System;
using ARSoft.Tools.Net.Dns;
using log4net;
using Csis.Utilities;
using System.Runtime.CompilerServices;

namespace Alvelio.SecureDNS.DNSService
{
	public class BlockedDnsEventArgs
	{
		private readonly String _questionDomain;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public BlockedDnsEventArgs(String questionDomain)
		{
			_questionDomain = questionDomain;
		}

		public String QuestionDomain { [MethodImpl(MethodImplOptions.NoInlining)] get { return _questionDomain; } }
	}
}
