/*
 * Polls registry license storage and yields the license to report for the next period. A missing
 * license yields License.AlvelioFree.
 */
using System;
using System.Linq;
using Csis.Utilities;
using log4net;
using Csis.Utilities.Licensing;
using Csis.Utilities.Storage;
using System.Runtime.CompilerServices;

namespace Alvelio.SecureDNS.DNSService
{
	public class LicenseMonitor : ValueMonitor<License>
	{
		private LicenseRegistryStorage _lrs;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LicenseMonitor(TimeSpan checkInterval, LicenseRegistryStorage lrs = null)
			: base(checkInterval)
		{
			_lrs = lrs ?? LicenseRegistryStorage.Instance();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override License TimerElapsed(License current)
		{
			try
			{
				var ret = _lrs.GetLicense();
				// When the type and the ordered feature strings match, the previous instance is
				// returned instead of the freshly read one. For example, features ["A","B"]
				// against ["B","A"] do not match, so the new object is returned.
				if (current != null && ret.LicenseType == current.LicenseType && ret.FeatureStrings.SequenceEqual(current.FeatureStrings))
				{
					return current;
				}

				return ret;
			}
			catch (LicenseDoesntExistException)
			{
				return License.AlvelioFree;
			}
		}
	}
}
