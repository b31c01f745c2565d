/*
 * Wraps a System.Diagnostics PerformanceCounter behind IPerformanceCounter and catches every
 * exception it throws, so a missing category or a read-only or closed counter never reaches the
 * caller. Failed reads and updates return -1, and CounterName returns an explanatory string.
 * Failed RawValue writes, Close and RemoveInstance are dropped without a trace.
 */
namespace Velrania.Server.Core.Performance
{
    using System.Diagnostics;

    using Velrania.Server.Core.Interfaces;

    internal class PerformanceCounterWrapper : IPerformanceCounter
    {
        private readonly PerformanceCounter _counter;
        
        /// <summary>
        /// The counter is not checked for null. With null, each call throws inside its try and
        /// returns the fallback, so the wrapper then acts like NullPerformanceCounter apart from
        /// CounterName.
        /// </summary>
        public PerformanceCounterWrapper(PerformanceCounter counter)
        {
            this._counter = counter;
        }

        public long RawValue
        {
            get
            {
                try
                {
                    return this._counter.RawValue;
                }
                catch (System.Exception)   // No failure on start because of a counter.
                {
                    return -1;
                }
            }

            set
            {
                try
                {
                    this._counter.RawValue = value;
                }
                catch (System.Exception)   // No failure on start because of a counter.
                {
                    
                }
            }
        }

        public string CounterName
        {
            get
            {
                
                try
                {
                    return this._counter.CounterName;
                }
                catch (System.Exception ex)   // No failure on start because of a counter.
                {
                    // Returns text holding the exception message in place of a name, so output
                    // shows why the counter failed.
                    return "Could not get perfermance counter name: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// -1 is also a real result, since decrementing a counter at 0 yields -1, so callers cannot
        /// tell that case from a failure.
        /// </summary>
        public long Decrement()
        {
            try
            {
                return this._counter.Decrement();
            }
            catch (System.Exception)   // No failure on start because of a counter.
            {
                return -1;
            }
        }

        /// <summary>
        /// For example, a counter opened read-only throws InvalidOperationException on Increment,
        /// and this returns -1 instead.
        /// </summary>
        public long Increment()
        {
            try
            {
                return this._counter.Increment();
            }
            catch (System.Exception)   // No failure on start because of a counter.
            {
                return -1;
            }
        }

        public long IncrementBy(long value)
        {
            try
            {
                return this._counter.IncrementBy(value);
            }
            catch (System.Exception)   // No failure on start because of a counter.
            {
                return -1;
            }
        }

        public float NextValue()
        {
            try
            {
                return this._counter.NextValue();
            }
            catch (System.Exception)   // No failure on start because of a counter.
            {
                return -1;
            }
        }

        public void Close()
        {
            try
            {
                _counter.Close();
            }
            catch (System.Exception)   // No failure on start because of a counter.
            {
                
            }
        }

        public void RemoveInstance()
        {
            try
            {
                _counter.RemoveInstance();
            }
            catch (System.Exception)   // No failure on start because of a counter.
            {

            }
        }
    }
}
