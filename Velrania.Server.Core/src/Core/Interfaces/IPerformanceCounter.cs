/*
 * Wraps a performance counter: step it, add to it, read it, set it or close it.
 */
namespace Velrania.Server.Core.Interfaces {
	public interface IPerformanceCounter {
		string CounterName { get; }
		long Decrement();
		long Increment();
		long IncrementBy(long value);
		float NextValue();
		void Close();

		void RemoveInstance();

		long RawValue { get; set; }
	}
}
