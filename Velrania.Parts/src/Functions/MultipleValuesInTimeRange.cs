/*
 * Evaluates several time-dependent variables together over one time range. The result is offered
 * both as a composite value and as a table with one row per variable. The two Expression methods
 * build the same part from a table, a range and the global time context; they differ only in
 * exposing Value or XValueTable. Evaluate defaults open ends of the range to the span where all
 * variables have data and puts every variable on one shared time context. It then queries a
 * composite of them and derives XValueTable from that result.
 */
using System.Collections;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Velrania.Functions
{
    public class MultipleValuesInTimeRange : Function
    {
        private GenericTable xValueTable;
        private ComponentArt.Win.DataVisualization.Data.TimeRange timeRange;
        private TimeContext timeContext;

        #region expression
        public static ValueExpression Expression(
            ValueExpression tableVE,
            ValueExpression rangeVE,
            IList<string> variableNames)
        {
            var tableVariableVE = MultipleTimeVariableFromTable.Expression(tableVE, variableNames);
            PartExpression partExp = PartExpression.FromFunction(
                "MultipleValuesInTimeRange",
                tableVariableVE,
                rangeVE,
                Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeContext());
            return ValueExpression.FromOutputPoint(partExp, "Value");
        }

        /// <summary>
        /// This builds a part identical to the one from Expression; only the chosen output point
        /// differs.
        /// </summary>
        public static ValueExpression ExpressionXValueTable(
            ValueExpression tableVE,
            ValueExpression rangeVE,
            IList<string> variableNames)
        {
            var tableVariableVE = MultipleTimeVariableFromTable.Expression(tableVE, variableNames);
            PartExpression partExp = PartExpression.FromFunction(
                "MultipleValuesInTimeRange",
                tableVariableVE,
                rangeVE,
                Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeContext());
            return ValueExpression.FromOutputPoint(partExp, "XValueTable");
        }
        #endregion expression

        public MultipleValuesInTimeRange()
        {
        }

        #region properties
        [InputProperty]
        public TimeDependentVariable[] TimeVariables { get; set; }

        [InputProperty]
        public TimeRange TimeRange { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }

        [OutputProperty]
        public GenericTable XValueTable
        {
            get
            {
                return this.xValueTable;
            }

            set
            {
                // Change notification fires only when a different table reference is assigned.
                if (value != this.xValueTable)
                {
                    this.xValueTable = value;
                    this.NotifyPropertyChanged("XValueTable");
                }
            }
        }
        #endregion properties

        public override void Evaluate()
        {
            // With no variables, Value is cleared but XValueTable keeps whatever it held.
            if (TimeVariables == null || TimeVariables.Length == 0)
            {
                this.Value = null;
                return;
            }

            this.timeRange = this.TimeRange == null
                ? new TimeRange(DateTime.MinValue, DateTime.MaxValue)
                : new TimeRange(this.TimeRange.Start, this.TimeRange.End);
            // The data range starts from the first variable and is narrowed by intersecting it
            // with each further variable's range. An open end of the request then defaults to time
            // where every variable has data.
            TimeRange vrange = this.TimeVariables[0].InputDataTimeRange;
            for (int k = 1; k < TimeVariables.Length; k++)
            {
                vrange = TimeRange.Intersection(vrange, TimeVariables[k].InputDataTimeRange);
            }
            vrange.End = vrange.End.AddTicks(1);

            if (this.timeRange.Start == DateTime.MinValue)
            {
                this.timeRange.Start = vrange.Start;
            }

            if (this.timeRange.End == DateTime.MaxValue)
            {
                this.timeRange.End = vrange.End;
            }

            this.timeContext = this.TimeContext;
            // An explicit context is preferred, then the first variable's own, then a new default
            // one.
            if (this.timeContext == null)
            {
                this.timeContext = TimeVariables[0].TimeContext;
            }

            if (this.timeContext == null)
            {
                this.timeContext = new TimeContext();
            }

            for (int k = 0; k < TimeVariables.Length; k++)
            {
                if (this.TimeVariables[k].TimeContext == null)
                {
                    this.TimeVariables[k].TimeContext = this.timeContext;
                }
            }

            // The composite uses the same context as its members, so all values are computed on
            // one calendar.
            TimeDependentCompositeVariable compVar = new TimeDependentCompositeVariable();
            compVar.TimeContext = this.timeContext;

            for (int k = 0; k < TimeVariables.Length; k++)
            {
                var tdVar = TimeVariables[k];
                // Every variable is assigned the chosen context here, including ones that already
                // had their own.
                tdVar.TimeContext = timeContext;
                compVar.Add(tdVar);
            }

            // The composite result becomes Value and is also the source for XValueTable.
            var mtvVal = compVar.GetValueForRange(this.timeRange);

            this.Value = mtvVal;

            SetXValueTable(this.Value);
        }

        /// <summary>
        /// Rows follow the order of TimeVariables. X is the variable's Id, and Value is read from
        /// the composite result through a property named by that same Id. The result must therefore
        /// expose one property per variable Id.
        /// </summary>
        private void SetXValueTable(object val)
        {
            var dynamicType = new DynamicType(new string[] { "X", "Value" }, new Type[] { typeof(string), typeof(double) });
            var col = new Collection<object>();
            for (int k = 0; k < this.TimeVariables.Length; k++)
            {
                dynamic inst = dynamicType.CreateInstance();

                TimeDependentVariable variable = TimeVariables[k];
                string id = variable.Id;
                inst.X = id;

                GenericPropertyInfo valProp = new GenericPropertyInfo(id);
                inst.Value = valProp.GetValue(val);

                col.Add(inst);
            }

            // Assigning through the property raises the XValueTable change notification when the
            // table differs.
            this.XValueTable = new GenericTableFromIEnumerable(col);
        }
    }
}
