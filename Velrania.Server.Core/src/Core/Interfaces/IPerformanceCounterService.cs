/*
 * Exposes the performance counters keyed by string, and fetches one by name.
 */
using System.Collections.Generic;

namespace Velrania.Server.Core.Interfaces {
	public interface IPerformanceCounterService {
		IDictionary<string, IPerformanceCounter> Counters { get; }

		IPerformanceCounter Get(string name);
	}
}
