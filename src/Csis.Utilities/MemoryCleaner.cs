/*
 * Forces a full garbage collection, waits for pending finalizers, then collects again, so that
 * objects released by those finalizers are reclaimed as well.
 */
using System;

namespace Csis.Utilities
{
	public static class MemoryCleaner
	{
		public static void MinimizeFootprint()
		{
			FlushMemory();
		}

		public static void FlushMemory()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}
	}
}
