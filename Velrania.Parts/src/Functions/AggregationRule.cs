/*
 * Aggregation rules; every value except None has its own bit, so rules combine by bitwise OR.
 */
namespace Velrania.Functions
{
    public enum AggregationRule
    {
        None = 0,
        Sum = 1,
        Avg = 2,
        Count = 4,
        Min = 8,
        Max = 16,
        First = 32,
        Last = 64,
        TimeSlice = 128
    }
}
