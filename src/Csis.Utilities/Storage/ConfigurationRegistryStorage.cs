/*
 * Reads every value under the product's Configuration key into a Configurations dictionary, with
 * value names as keys.
 */
using Csis.Utilities.Configuration;
using Microsoft.Win32;

namespace Csis.Utilities.Storage
{
	public class ConfigurationRegistryStorage
	{
		public Configurations GetConfigurationList()
		{
			var configurations = new Configurations();
			using (var key = Registry.LocalMachine.OpenSubKey(CommonAlvelioData.Registry.ProductKey + "Configuration"))
			{
				foreach (var name in key == null ? new string[0] : key.GetValueNames())
				{
					// Each value is stored as its ToString text, so a DWORD of 5 becomes "5". A
					// missing key yields an empty dictionary.
					configurations[name] = key.GetValue(name).ToString();
				}
			}
			return configurations;
		}
	}
}
