/*
 * Holds one counter per registered IPerformanceCounterMetadata, keyed by the metadata id. Start
 * (run by Autofac when the container is built) opens each writable counter through
 * PerformanceCounterWrapper where the category exists; where Windows counters are absent (no
 * category, or no counter support at all) the id gets a NullPerformanceCounter. Get of an unknown
 * id also gives a NullPerformanceCounter.
 */
namespace Velrania.Server.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Autofac;
    using NLog;
    using Velrania.Server.Core.Interfaces;
    using Velrania.Server.Core.Performance;

    public class PerformanceCounterService : IPerformanceCounterService, IStartable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IEnumerable<IPerformanceCounterMetadata> _metadata;
        private readonly IDictionary<string, IPerformanceCounter> _counters = new Dictionary<string, IPerformanceCounter>();

        public PerformanceCounterService(IEnumerable<IPerformanceCounterMetadata> metadata)
        {
            _metadata = metadata;
        }

        public IDictionary<string, IPerformanceCounter> Counters
        {
            get { return _counters; }
        }

        public IPerformanceCounter Get(string name)
        {
            IPerformanceCounter counter;
            return _counters.TryGetValue(name, out counter) ? counter : new NullPerformanceCounter();
        }

        public void Start()
        {
            foreach (var m in _metadata)
            {
                IPerformanceCounter counter;
                try
                {
                    counter = PerformanceCounterCategory.Exists(m.CategoryName)
                        ? (IPerformanceCounter)new PerformanceCounterWrapper(new PerformanceCounter(m.CategoryName, m.Name, false))
                        : new NullPerformanceCounter();
                }
                catch (Exception ex)
                {
                    _logger.Debug("Performance counter {0} is not available: {1}", m.Id, ex.Message);
                    counter = new NullPerformanceCounter();
                }

                _counters[m.Id] = counter;
            }
        }
    }
}
