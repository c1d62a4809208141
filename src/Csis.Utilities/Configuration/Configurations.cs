/*
 * Names settings keys and a string dictionary of settings. GetValue is the plain indexer, so a
 * missing key throws KeyNotFoundException instead of returning null.
 */
using System.Collections.Generic;

namespace Csis.Utilities.Configuration
{
	public static class Keys
	{
		public const string AgentId = "AgentId";
	}

	public class Configurations : Dictionary<string, string>
	{
		public string GetValue(string key)
		{
			return this[key];
		}
	}
}
