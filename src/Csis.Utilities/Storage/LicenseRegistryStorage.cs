/*
 * Reads the license type and feature list from the product's License registry key.
 */
using Csis.Utilities.Licensing;
using Microsoft.Win32;

namespace Csis.Utilities.Storage
{
	public class LicenseRegistryStorage
	{
		/// <summary>
		/// Registry.GetValue takes a full key name, so the path starts with the hive name.
		/// </summary>
		private const string LicenseKey = @"HKEY_LOCAL_MACHINE\" + CommonAlvelioData.Registry.ProductKey + "License";
		private static readonly LicenseRegistryStorage _instance = new LicenseRegistryStorage();

		public static LicenseRegistryStorage Instance()
		{
			return _instance;
		}

		public License GetLicense()
		{
			// Registry.GetValue returns null when the key itself is missing, and gives the null
			// default when the value is missing. Either case ends in LicenseDoesntExistException.
			var licenseType = (string)Registry.GetValue(LicenseKey, "LicenseType", null);
			if (licenseType == null)
			{
				throw new LicenseDoesntExistException();
			}
			// A missing Features value gives no features. A value that is not a multi-string makes
			// the cast throw.
			return new License(licenseType, (string[])Registry.GetValue(LicenseKey, "Features", new string[0]));
		}
	}
}
