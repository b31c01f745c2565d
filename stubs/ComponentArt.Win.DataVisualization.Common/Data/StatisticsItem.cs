/*
 * Stands in for ComponentArt's StatisticsItem: collects numbers and reduces them by an
 * AggregationKind. Its statistics are also properties named like the AggregationKind members, all
 * doubles. Avg, Min, Max, First and Last of no values are NaN; Sum and Count are 0. None (or no
 * known flag) gives the sum. The variances and deviations (from the sum of squares; the sample
 * ones need two values, else NaN) and the distinct count are given by AggregateValue only.
 */
using System;
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Data
{
    public class StatisticsItem
    {
        public StatisticsItem()
        {
            Min = Max = First = Last = double.NaN;
        }

        private double sumOfSquares;
        private HashSet<double> distinct = new HashSet<double>();

        public double Count { get; private set; }
        public double Sum { get; private set; }
        public double Min { get; private set; }
        public double Max { get; private set; }
        public double First { get; private set; }
        public double Last { get; private set; }

        public double Avg
        {
            get { return Count == 0 ? double.NaN : Sum / Count; }
        }

        public void Add(double value)
        {
            if (Count == 0)
            {
                Min = Max = First = value;
            }
            else
            {
                if (value < Min)
                    Min = value;
                if (value > Max)
                    Max = value;
            }
            Last = value;
            Sum += value;
            sumOfSquares += value * value;
            distinct.Add(value);
            Count++;
        }

        /// <summary>
        /// The values of a followed by those of b.
        /// </summary>
        public static StatisticsItem operator +(StatisticsItem a, StatisticsItem b)
        {
            if (a == null || a.Count == 0)
                return b;
            if (b == null || b.Count == 0)
                return a;
            var sum = new StatisticsItem
            {
                Count = a.Count + b.Count,
                Sum = a.Sum + b.Sum,
                Min = a.Min < b.Min ? a.Min : b.Min,
                Max = a.Max > b.Max ? a.Max : b.Max,
                First = a.First,
                Last = b.Last,
                sumOfSquares = a.sumOfSquares + b.sumOfSquares
            };
            sum.distinct.UnionWith(a.distinct);
            sum.distinct.UnionWith(b.distinct);
            return sum;
        }

        private double SquaredDeviations()
        {
            return Math.Max(0, sumOfSquares - Sum * Sum / Count);
        }

        public double AggregateValue(AggregationKind kind)
        {
            if ((kind & AggregationKind.Sum) != 0)
                return Sum;
            if ((kind & AggregationKind.Avg) != 0)
                return Avg;
            if ((kind & AggregationKind.Count) != 0)
                return Count;
            if ((kind & AggregationKind.Min) != 0)
                return Min;
            if ((kind & AggregationKind.Max) != 0)
                return Max;
            if ((kind & AggregationKind.First) != 0)
                return First;
            if ((kind & AggregationKind.Last) != 0)
                return Last;
            if ((kind & (AggregationKind.Variance | AggregationKind.SampleDev)) != 0)
            {
                var variance = Count < 2 ? double.NaN : SquaredDeviations() / (Count - 1);
                return (kind & AggregationKind.Variance) != 0 ? variance : Math.Sqrt(variance);
            }
            if ((kind & (AggregationKind.VariancePopulation | AggregationKind.StDevP)) != 0)
            {
                var variance = Count == 0 ? double.NaN : SquaredDeviations() / Count;
                return (kind & AggregationKind.VariancePopulation) != 0 ? variance : Math.Sqrt(variance);
            }
            if ((kind & AggregationKind.CountDistinct) != 0)
                return distinct.Count;
            return Sum;
        }
    }
}
