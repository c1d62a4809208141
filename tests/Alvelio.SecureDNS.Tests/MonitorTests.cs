/*
 * Checks the event rules of ValueMonitor with a monitor that replays a fixed list of values on a
 * 20 ms timer. It also checks that debug flags read from the registry run only the actions of
 * flags set to nonzero values. The registry test reloads the flags after deleting its key, so
 * later tests see none set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Csis.Utilities;
using Csis.Utilities.Configuration.DebugFlags;
using Xunit;

namespace Alvelio.SecureDNS.Tests
{
	public class MonitorTests
	{
		class SequenceMonitor : ValueMonitor<string>
		{
			private readonly Queue<string> _values;

			public SequenceMonitor(params string[] values)
				: base(TimeSpan.FromMilliseconds(20))
			{
				_values = new Queue<string>(values);
			}

			/// <summary>
			/// Each tick takes the next queued value. Once the queue is empty, it returns current,
			/// so the value stops changing. The entry "throw" makes the tick throw instead.
			/// </summary>
			protected override string TimerElapsed(string current)
			{
				var next = _values.Count > 0 ? _values.Dequeue() : current;
				if (next == "throw")
				{
					throw new InvalidOperationException();
				}
				return next;
			}
		}

		[Fact]
		public void MonitorRaisesAddChangeAndRemoveOnlyWhenTheValueChanges()
		{
			var events = new BlockingCollection<ValueChangedEventArgs<string>>();
			// Trace: a gives Add. The second a gives no event. The throw gives no event and keeps
			// a, since the next event is Change b and not Remove. Then b gives Change, and null
			// gives Remove. The 500 ms sleep covers these five ticks of 20 ms each.
			var monitor = new SequenceMonitor("a", "a", "throw", "b", null);
			monitor.ValueChanged += (sender, args) => events.Add(args);
			monitor.Start();
			Thread.Sleep(500);
			monitor.Stop();
			Assert.Equal(new[] { "Add a", "Change b", "Remove " }, events.Select(e => e.Type + " " + e.Value));
			// A Remove leaves the monitor holding no value.
			Assert.False(monitor.HasValue());
		}

		[Fact]
		public void DebugFlagSetInTheRegistryRunsItsActionAndAnUnsetOneDoesNot()
		{
			Support.WriteRegistry("DebugFlags", CommonAlvelioData.Registry.TimingDebugKey, 1);
			Support.WriteRegistry("DebugFlags", CommonAlvelioData.Registry.DnsVerboseDebugKey, 0);
			try
			{
				DebugFlagsCtrl.UseRegistryDebugFlags();
				var ran = new List<string>();
				CommonAlvelioData.Registry.TimingDebugKey.AssumeSet(() => ran.Add("timing"));
				DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => ran.Add("verbose"));
				Assert.Equal(new[] { "timing" }, ran);
			}
			finally
			{
				Support.DeleteRegistry("DebugFlags");
				DebugFlagsCtrl.UseRegistryDebugFlags();
			}
		}
	}
}
