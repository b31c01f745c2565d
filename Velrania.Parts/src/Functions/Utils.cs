/*
 * Shared helpers: a one-to-one mapping from the application's aggregation rules to the charting
 * library's aggregation kinds, and an emptiness test for any sequence.
 */
using Velrania;
using System.Collections;
using Velrania.Parts;
using System.Collections.Generic;


namespace Velrania.Functions
{
    public class Utils
    {
        /// <summary>
        /// Each rule maps to the kind of the same name. Any value without a case falls through to
        /// None, so an unmapped rule has the same result as an explicit None and means no
        /// aggregation.
        /// </summary>
        public static ComponentArt.Win.DataVisualization.Common.AggregationKind MapAggregationRule(AggregationRule aggregationRule)
        {
            switch (aggregationRule)
            {
                case AggregationRule.None:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.None;
                    }
                case AggregationRule.Sum:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.Sum;
                    }
                case AggregationRule.Avg:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.Avg;
                    }
                case AggregationRule.Count:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.Count;
                    }
                case AggregationRule.Min:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.Min;
                    }
                case AggregationRule.Max:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.Max;
                    }
                case AggregationRule.First:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.First;
                    }
                case AggregationRule.Last:
                    {
                        return ComponentArt.Win.DataVisualization.Common.AggregationKind.Last;
                    }
            }
            return ComponentArt.Win.DataVisualization.Common.AggregationKind.None;
        }

        /// <summary>
        /// Reads at most one element through MoveNext, so the cost does not depend on the
        /// sequence's length. A null collection throws NullReferenceException when GetEnumerator is
        /// called.
        /// </summary>
        public static bool IsEmpty(IEnumerable collection)
        {
            return !collection.GetEnumerator().MoveNext();
        }
    }
}
