/*
 * Reads the agent id from the configuration registry storage, decrypts it and returns it to the
 * ValueMonitor base as the new value, or keeps the current value when the key is absent.
 */
using System;
using Csis.Utilities;
using Csis.Utilities.Configuration;
using Csis.Utilities.Storage;

namespace Alvelio.SecureDNS.DNSService
{
	public class AgentidMonitor : ValueMonitor<string>
	{
		ConfigurationRegistryStorage crs;

		public AgentidMonitor(TimeSpan checkInterval, ConfigurationRegistryStorage crs = null)
			: base(checkInterval)
		{
			// A storage object can be injected, and one is created here only when none is passed.
			this.crs = crs ?? new ConfigurationRegistryStorage();
		}

		protected override string TimerElapsed(string current)
		{
			Configurations configuration = crs.GetConfigurationList();

			if (configuration.ContainsKey(Keys.AgentId))
			{
				var securityUtility = SecurityUtility.CreateSecurityUtilityObject();
				return securityUtility.DecryptString(configuration.GetValue(Keys.AgentId));
			}
			else
			{
				return current;
			}
		}
	}
}
