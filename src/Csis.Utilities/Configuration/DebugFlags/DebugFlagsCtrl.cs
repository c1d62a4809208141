/*
 * Keeps a process-wide set of enabled debug flag names, loaded from the registry or overridden by
 * an all-set switch, and runs guarded actions only when their flag is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Csis.Utilities.Configuration.DebugFlags
{
	public static class DebugFlagsCtrl
	{
		private static bool _allSet;
		private static HashSet<string> _setFlags = new HashSet<string>();

		public static void UseRegistryDebugFlags()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(CommonAlvelioData.Registry.ProductKey + "DebugFlags"))
			{
				// Only values that cast to a non-zero int (DWORD values) count as set. A value of
				// another type makes the cast throw, and an absent key gives an empty set.
				_setFlags = new HashSet<string>(key == null ? new string[0] : key.GetValueNames().Where(name => 0 != (int)key.GetValue(name)));
			}
		}

		public static void UseAllSet(bool allSet)
		{
			_allSet = allSet;
		}

		/// <summary>
		/// This is an extension on the flag name, so a caller can write "Timing".AssumeSet(() =&gt;
		/// ...). The static fields are read without a lock.
		/// </summary>
		public static void AssumeSet(this string key, Action action)
		{
			if (_allSet || _setFlags.Contains(key))
			{
				action();
			}
		}
	}
}
