/*
 * Computes one value of a time-dependent variable over a time range, as a part that a calculation
 * expression can reference. Expression builds the variable from a table field and wires it, a
 * range and the global time context into this part, then exposes the Value output. Evaluate fills
 * open ends of the range from the variable's data range and settles on a time context. It then
 * sets Value to the variable's value for the range, or to null when no samples fall in it.
 */
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;

namespace Velrania.Functions
{
    public class ValueInTimeRange : Function
    {
        private ComponentArt.Win.DataVisualization.Data.TimeRange timeRange;
        private TimeContext timeContext;

        #region expression
        public static ValueExpression Expression(
            ValueExpression tableVE,
            ValueExpression rangeVE,
            string variableName)
        {
            var tableVariableVE = TimeVariableFromTable.Expression(tableVE, variableName);
            PartExpression partExp = PartExpression.FromFunction(
                "ValueInTimeRange",
                tableVariableVE,
                rangeVE,
                Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeContext());
            return ValueExpression.FromOutputPoint(partExp, "Value");
        }
        #endregion expression

        public ValueInTimeRange()
        {
        }

        #region properties
        [InputProperty]
        public TimeDependentVariable TimeVariable { get; set; }

        [InputProperty]
        public TimeRange TimeRange { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }
        #endregion properties

        public override void Evaluate()
        {
            // Without a range or a context, Value is left as it was instead of being cleared.
            if (TimeRange == null || TimeContext == null)
            {
                return;
            }

            if (TimeVariable == null
                || TimeVariable == TimeDependentVariable.Empty)
            {
                // A missing or empty variable clears Value.
                this.Value = null;
                return;
            }

            this.timeRange = new TimeRange(this.TimeRange.Start, this.TimeRange.End);
            TimeRange vrange = this.TimeVariable.InputDataTimeRange;
            // The data end is moved forward by one tick so that, used as a range end, it lies just
            // past the last data point.
            vrange.End = vrange.End.AddTicks(1);
            // MinValue and MaxValue mark open ends of the requested range, which are replaced by
            // the variable's data bounds.
            if (this.timeRange.Start == DateTime.MinValue)
            {
                this.timeRange.Start = vrange.Start;
            }

            if (this.timeRange.End == DateTime.MaxValue)
            {
                this.timeRange.End = vrange.End;
            }

            this.timeContext = this.TimeContext;
            if (this.timeContext == null)
            {
                this.timeContext = this.TimeVariable.TimeContext;
            }

            if (this.timeContext == null)
            {
                this.timeContext = new TimeContext();
            }

            // A variable without its own context adopts the chosen one before it is queried.
            if (this.TimeVariable.TimeContext == null)
            {
                this.TimeVariable.TimeContext = this.timeContext;
            }

            // A range with no samples gives null, not zero.
            if (this.TimeVariable.GetValueForRange(this.timeRange).SampleCount > 0)
            {
                dynamic rangeVal = this.TimeVariable.GetValueForRange(this.timeRange);
                this.Value = rangeVal.Value;
            }
            else
            {
                this.Value = null;
            }
        }
    }
}
