/*
 * Adds task helpers that report faults and final status through callbacks, and a joiner for
 * sequences that copes with null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;

namespace Csis.Utilities
{
	public static class Extensions
	{
		public static TTask WithExceptionHandling<TTask>(this TTask task, Action<Exception> exceptionLogger, Action<TaskStatus> statusReporter = null) where TTask : Task
		{
			// The continuation runs whether the task succeeds, fails or is canceled. t.Exception
			// is the AggregateException that wraps the failures. The method returns the original
			// task, not the continuation, so callers who await it still see the fault.
			task.ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					exceptionLogger(t.Exception);
				}
				if (statusReporter != null)
				{
					statusReporter(t.Status);
				}
			});
			return task;
		}

		public static TTask WithExceptionHandling<TTask>(this TTask task, ILog log) where TTask : Task
		{
			return task.WithExceptionHandling(log.DefaultExceptionLogger());
		}

		public static Action<Exception> DefaultExceptionLogger(this ILog log)
		{
			return e => log.Error("Task failed", e);
		}

		public static string ToString<T>(this IEnumerable<T> items, string separator)
		{
			// A null sequence prints "none". An empty sequence prints an empty string.
			return items == null ? "none" : string.Join(separator, items);
		}
	}
}
