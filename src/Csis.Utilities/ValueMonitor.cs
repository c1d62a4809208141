/*
 * Polls a value on a timer. A subclass computes each new value from the current one in
 * TimerElapsed. Check stores the result under a lock, sets or resets a wait handle according to
 * whether a value exists, and raises ValueChanged as Add, Change or Remove when the value differs
 * by Equals. InitalDueTime, in milliseconds, must be set before Start to take effect.
 */
using System;
using System.Threading;
using log4net;

namespace Csis.Utilities
{
	public enum ValueChangedType
	{
		Add,
		Change,
		Remove
	}

	public class ValueChangedEventArgs<T> : EventArgs
	{
		public ValueChangedEventArgs(ValueChangedType type, T value)
		{
			Type = type;
			Value = value;
		}

		public ValueChangedType Type { get; private set; }
		public T Value { get; private set; }
	}

	public abstract class ValueMonitor<T> where T : class
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ValueMonitor<T>));

		private readonly TimeSpan _checkInterval;
		private readonly ManualResetEventSlim _hasValue = new ManualResetEventSlim(false);
		private readonly object _lock = new object();
		private T _value;

		protected ValueMonitor(TimeSpan checkInterval)
		{
			_checkInterval = checkInterval;
		}

		public event EventHandler<ValueChangedEventArgs<T>> ValueChanged;

		public int InitalDueTime { get; set; }

		protected Timer Timer { get; private set; }

		protected abstract T TimerElapsed(T current);

		public void Start()
		{
			Timer = new Timer(Check, null, TimeSpan.FromMilliseconds(InitalDueTime), _checkInterval);
		}

		public void Stop()
		{
			if (Timer != null)
			{
				Timer.Dispose();
				Timer = null;
			}
		}

		public bool HasValue()
		{
			return _value != null;
		}

		public T CurrentValue()
		{
			return _value;
		}

		public T CurrentValue(TimeSpan timeout)
		{
			// The wait ends at the timeout even if no value has arrived, and then returns null. It
			// returns at once while a value is present.
			_hasValue.Wait(timeout);
			return _value;
		}

		private void Check(object state)
		{
			lock (_lock)
			{
				var old = _value;
				try
				{
					// If TimerElapsed throws, the old value, the wait handle and the event all
					// stay as they were.
					_value = TimerElapsed(old);
				}
				catch (Exception e)
				{
					Logger.Error(GetType().Name + " failed to check its value", e);
					return;
				}
				if (_value == null)
				{
					_hasValue.Reset();
				}
				else
				{
					_hasValue.Set();
				}
				var handler = ValueChanged;
				// The static Equals calls the value's own Equals. A type with value equality, such
				// as DnsClientInfoBase, raises no event when polling returns an equal new
				// instance.
				if (handler != null && !Equals(old, _value))
				{
					// Going from null to a value is Add, from a value to null is Remove, and from
					// one value to an unequal one is Change. Handlers run on the timer thread
					// while the lock is held, so a slow handler delays the next check.
					var type = old == null ? ValueChangedType.Add : _value == null ? ValueChangedType.Remove : ValueChangedType.Change;
					handler(this, new ValueChangedEventArgs<T>(type, _value));
				}
			}
		}
	}
}
