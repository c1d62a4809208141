/*
 * Formats one block event as a single tab-separated line, "SecureDnsBlockEvent", agent id and
 * domain, which LogForwarder then joins with other events by newlines.
 */
namespace Csis.Utilities.Logging.StatsLog
{
	public class SecureDnsBlockEventStatsLog
	{
		private readonly string _agentId;
		private readonly string _domain;

		public SecureDnsBlockEventStatsLog(string agentId, string domain)
		{
			_agentId = agentId;
			_domain = domain;
		}

		public override string ToString()
		{
			return "SecureDnsBlockEvent\t" + _agentId + "\t" + _domain;
		}
	}
}
