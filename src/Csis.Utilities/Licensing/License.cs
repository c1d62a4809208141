/*
 * Represents a license as a type name plus feature strings, and answers whether a feature is
 * granted by matching the feature's enum name.
 */
using System;
using System.Linq;

namespace Csis.Utilities.Licensing
{
	public enum Features
	{
		SecureDNS,
		RemoteLogging,
		DebugFlags
	}

	public class LicenseDoesntExistException : Exception
	{
	}

	public class License
	{
		/// <summary>
		/// This license has no feature strings, so IsFeatureAvailable returns false for every
		/// feature.
		/// </summary>
		public static readonly License AlvelioFree = new License("AlvelioFree", new string[0]);

		internal License(string licenseType, string[] featureStrings)
		{
			LicenseType = licenseType;
			FeatureStrings = featureStrings;
		}

		public string LicenseType { get; private set; }
		public string[] FeatureStrings { get; private set; }

		public bool IsFeatureAvailable(Features feature)
		{
			// The match is exact and case-sensitive against the enum member name, so a license
			// must list "SecureDNS" and not "SecureDns".
			return FeatureStrings.Contains(feature.ToString());
		}

		public override string ToString()
		{
			return LicenseType + ": " + string.Join(", ", FeatureStrings);
		}
	}
}
