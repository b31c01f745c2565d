/*
 * Implements IPerformanceCounter with no underlying counter: every numeric member returns -1 and
 * CounterName is 'null'. RawValue writes, Close and RemoveInstance do nothing. The -1 matches what
 * PerformanceCounterWrapper returns when its counter fails, so callers see one sentinel either
 * way.
 */
namespace Velrania.Server.Core.Performance
{
    using Velrania.Server.Core.Interfaces;

    public class NullPerformanceCounter : IPerformanceCounter
    {
        public string CounterName
        {
            get { return "null"; }
        }

        public long Decrement()
        {
            return -1;
        }

        public long Increment()
        {
            return -1;
        }

        public long IncrementBy(long value)
        {
            return -1;
        }

        public float NextValue()
        {
            return -1;
        }

        public void Close()
        {
        }

        public void RemoveInstance()
        {
        }


        public long RawValue
        {
            get
            {
                return -1;
            }
            set
            {
                // do nothing
            }
        }
    }
}
