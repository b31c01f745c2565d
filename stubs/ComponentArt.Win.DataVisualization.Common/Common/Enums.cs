/*
 * Stands in for ComponentArt's TimeUnit and AggregationKind enums. Both are bit flags; finer time
 * units have larger values. The project spells "no unit" five ways, all the same value 0. All
 * is every aggregation kind, for the lists of kinds an input offers. Variance is the sample
 * variance, VariancePopulation (also VarP) the population variance, SampleDev the sample standard
 * deviation, StDevP (also PopDev) the population standard deviation, CountDistinct the number of
 * distinct values.
 */
using System;

namespace ComponentArt.Win.DataVisualization.Common
{
    [Flags]
    public enum TimeUnit
    {
        None = 0,
        Undefined = 0,
        Unspecified = 0,
        NotSpecified = 0,
        Default = 0,
        Year = 1,
        Quarter = 2,
        Month = 4,
        Week = 8,
        Day = 16,
        Hour = 32
    }

    [Flags]
    public enum AggregationKind
    {
        None = 0,
        Sum = 1,
        Avg = 2,
        Count = 4,
        Min = 8,
        Max = 16,
        First = 32,
        Last = 64,
        Variance = 128,
        VariancePopulation = 256,
        VarP = VariancePopulation,
        SampleDev = 512,
        StDevP = 1024,
        PopDev = StDevP,
        CountDistinct = 2048,
        All = Sum | Avg | Count | Min | Max | First | Last | Variance | VariancePopulation | SampleDev | StDevP | CountDistinct
    }
}
