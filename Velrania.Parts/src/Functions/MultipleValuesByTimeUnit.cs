/*
 * Merges several time-dependent series into one composite and returns their values per time unit
 * over a requested range. The static Expression overloads build a part expression that calls this
 * function by name. That expression is given the series, the unit, the range and the global time
 * context, and the result is exposed through the "Value" output point. Evaluate widens open-ended
 * range bounds to the span of all input data. It then settles one time context, applies it to
 * every series, and asks the composite for values in the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Data;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.ComputationParts.Velrania.ComputingPart;

namespace Velrania.Functions
{
    public class MultipleValuesByTimeUnit : Function
    {
        /// <summary>
        /// Working range for one Evaluate call; bounds treated as open are replaced by the data
        /// span.
        /// </summary>
        TimeRange timeRange;

        /// <summary>
        /// Context chosen in Evaluate and shared by the composite and every series.
        /// </summary>
        TimeContext timeContext;

        public static ValueExpression Expression(ValueExpression inputTableVE, IList<string> variableNames, ValueExpression timeUnitVE, ValueExpression timeRangeVE)
        {
            // Turns the named table columns into series first, then reuses the overload below.
            var tvf = MultipleTimeVariableFromTable.Expression(inputTableVE, variableNames);
            return Expression(tvf, timeUnitVE, timeRangeVE);
        }

        public static ValueExpression Expression(ValueExpression timeVariablesVE, ValueExpression timeUnitVE, ValueExpression timeRangeVE)
        {
            var pe = PartExpression.FromFunction("MultipleValuesByTimeUnit", timeVariablesVE, timeUnitVE, timeRangeVE, SpecialExpression.GlobalTimeContext());
            return ValueExpression.FromOutputPoint(pe, "Value");
        }

        [RequiredInputProperty]
        public TimeDependentVariable[] TimeVariables { get; set; }

        [RequiredInputProperty]
        public TimeUnit TimeUnit { get; set; }

        [RequiredInputProperty]
        public TimeRange TimeRange { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }

        public override void Evaluate()
        {
            // Without a range nothing is computed and Value keeps what it held before; an empty or
            // missing series list sets Value to null instead.
            if (TimeRange == null) return;
            if (TimeVariables == null || TimeVariables.Length == 0)
            {
                Value = null;
                return;
            }
            timeRange = new TimeRange(TimeRange.Start, TimeRange.End);

            // Union of the input data ranges of all series, with the end moved one tick later; it
            // serves only as the fallback for open bounds below.
            TimeRange allDatasetRange = TimeVariables[0].InputDataTimeRange;
            for (int i = 1; i < TimeVariables.Length; i++)
            {
                allDatasetRange = TimeRange.Union(allDatasetRange, TimeVariables[i].InputDataTimeRange);
            }
            allDatasetRange.End = allDatasetRange.End.AddTicks(1);

            // A bound within 100 days of the DateTime extremes counts as open. For example, a
            // start of DateTime.MinValue gives 0 days, so it becomes the earliest data start. An
            // end near MaxValue likewise becomes the extended data end.
            if ((timeRange.Start - DateTime.MinValue).TotalDays < 100) timeRange.Start = allDatasetRange.Start;
            if ((DateTime.MaxValue - timeRange.End).TotalDays < 100) timeRange.End = allDatasetRange.End;

            timeContext = TimeContext;
            // Precedence: the explicit input, then the first series' own context, then a new
            // default one.
            if (timeContext == null)
            {
                timeContext = TimeVariables[0].TimeContext;
            }
            if (timeContext == null)
            {
                timeContext = new TimeContext();
            }
            for (int i = 0; i < TimeVariables.Length; i++)
            {
                if (TimeVariables[i].TimeContext == null)
                {
                    TimeVariables[i].TimeContext = timeContext;
                }
            }

            // Every series gets the chosen context before being added, so the composite and all
            // series share one context.
            var vc = new TimeDependentCompositeVariable();
            vc.TimeContext = timeContext;
            for (int j = 0; j < TimeVariables.Length; j++)
            {
                var v = TimeVariables[j];
                v.TimeContext = timeContext;
                vc.Add(v);
            }

            Value = vc.GetValuesInRange(timeRange, TimeUnit);
        }
    }
}
