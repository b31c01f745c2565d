/*
 * Breaks one time-dependent variable into its values per time unit across a time range and exposes
 * that distribution as Value. The Expression overloads build the part from a table field with the
 * global unit and range, from a table field with an explicit unit and range, or from an existing
 * variable. All three end with the global time context and the Value output. Evaluate resolves
 * open range ends and the time context, then asks the variable for its values in the range by
 * unit.
 */
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using Velrania.ComputationParts.Velrania.ComputingPart;

namespace Velrania.Functions
{
    public class ValuesByTimeUnit : Function
    {
        private ComponentArt.Win.DataVisualization.Data.TimeRange timeRange;
        private TimeContext timeContext;

        #region expression
        public static ValueExpression Expression(
            ValueExpression inputTableVE,
            string valueField)
        {
            // This shortest overload supplies the global time unit and range, then goes through
            // the table overload.
            return Expression(inputTableVE, valueField, SpecialExpression.GlobalTimeUnit(), SpecialExpression.GlobalTimeRange());
        }

        public static ValueExpression Expression(
            ValueExpression inputTableVE,
            string valueField,
            ValueExpression timeUnitVE,
            ValueExpression timeRangeVE)
        {
            // The table field first becomes a time-dependent variable, which the last overload
            // wires into the part.
            var timeVariableVE = TimeVariableFromTable.Expression(inputTableVE, valueField);
            return Expression(timeVariableVE, timeUnitVE, timeRangeVE);
        }

        public static ValueExpression Expression(
            ValueExpression timeVariableVE,
            ValueExpression timeUnitVE,
            ValueExpression timeRangeVE)
        {
            PartExpression partExp = PartExpression.FromFunction(
                "ValuesByTimeUnit",
                timeVariableVE,
                timeUnitVE,
                timeRangeVE,
                SpecialExpression.GlobalTimeContext());
            return ValueExpression.FromOutputPoint(partExp, "Value");
        }
        #endregion expression

        public ValuesByTimeUnit()
        {
        }

        #region properties
        [RequiredInputProperty]
        public TimeDependentVariable TimeVariable { get; set; }

        [RequiredInputProperty]
        public TimeUnit TimeUnit { get; set; }

        [RequiredInputProperty]
        public TimeRange TimeRange { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }
        #endregion properties

        public override void Evaluate()
        {
            // An unspecified unit leaves Value untouched, while a missing variable clears it.
            if (TimeUnit == TimeUnit.Unspecified)
            {
                return;
            }

            if (TimeVariable == null)
            {
                this.Value = null;
                return;
            }

            this.timeRange = new TimeRange(this.TimeRange.Start, this.TimeRange.End);
            TimeRange vrange = this.TimeVariable.InputDataTimeRange;
            // The data end is moved one tick forward so that, used as a range end, it lies just
            // past the last data point.
            vrange.End = vrange.End.AddTicks(1);
            // MinValue and MaxValue mark open ends of the requested range and are replaced by the
            // variable's data bounds.
            if (this.timeRange.Start == DateTime.MinValue)
            {
                this.timeRange.Start = vrange.Start;
            }

            if (this.timeRange.End == DateTime.MaxValue)
            {
                this.timeRange.End = vrange.End;
            }

            // An explicit context is preferred, then the variable's own, then a new default one.
            this.timeContext = this.TimeContext;
            if (this.timeContext == null)
            {
                this.timeContext = this.TimeVariable.TimeContext;
            }

            if (this.timeContext == null)
            {
                this.timeContext = new TimeContext();
            }

            // A variable without a context adopts the chosen one, so the breakdown uses the same
            // calendar as the range.
            if (this.TimeVariable.TimeContext == null)
            {
                this.TimeVariable.TimeContext = this.timeContext;
            }

            // The variable computes the breakdown itself; this part only passes the resolved range
            // and the unit.
            TimeDependentDistributionRange mrs = this.TimeVariable.GetValuesInRange(this.timeRange, this.TimeUnit);

            this.Value = mrs;
        }
    }
}
