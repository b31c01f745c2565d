/*
 * Reduces one or more numeric columns of a table to a single aggregated value each, using only
 * rows whose date falls in a given time span. Evaluate sorts out the inputs: a single column name
 * or a list, and open span bounds replaced by the data's own span. EvaluateByAggregation then
 * collects the values of the rows in range into one StatisticsItem per column and applies
 * AggregationRule. A single name yields a plain double, and a list yields a double array in list
 * order.
 */
using System;
using System.Collections.Generic;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class AggregationInTimeRange : Function
    {
        private IList<string> variableNames;
        /// <summary>
        /// Set in Evaluate and read when the result is produced: true makes Value a scalar double
        /// instead of a one-element array.
        /// </summary>
        private bool singleVariable;
        private TimeRange timeRange;
        private TimeUnit timeUnit;
        private TimeContext timeContext;

        #region Synthetic expressions

        public static ValueExpression Expression(ValueExpression inputTableVE, object variableNames, ValueExpression timeRangeVE, AggregationKind rule, ValueExpression timeContextVE) {
            var functionName = "AggregationInTimeRange";
            var pe = Velrania.Parts.PartExpression.FromFunction(functionName,
                new Velrania.Parts.ValueExpression[] {
                    inputTableVE, 
                    ValueExpression.FromValue(variableNames),
                    timeRangeVE,
                    ValueExpression.FromValue(rule),
                    timeContextVE, 
                });
            return Velrania.Parts.ValueExpression.FromOutputPoint(pe, "Value");
        }

        #endregion // Synthetic expressions

        #region Public properties

        [RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        [InputProperty]
        public object VariableNames { get; set; }

        [InputProperty]
        public TimeRange TimeRange { get; set; }

        [InputProperty]
        public AggregationKind AggregationRule { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }

        #endregion // Public properties

        #region Public methods

        public override void Evaluate() {
            // When any of these inputs is undefined or null, Value is left as it was rather than
            // cleared.
            if (IsUndefinedOrNull(this.InputTable) || IsUndefinedOrNull(this.VariableNames) || IsUndefinedOrNull(this.TimeRange)) {
                return;
            }

            if (this.VariableNames is IList<string>) {
                variableNames = this.VariableNames as IList<string>;
                singleVariable = false;
            }
            else if (this.VariableNames is string) {
                variableNames = new string[] { (string)this.VariableNames };
                singleVariable = true;
            }
            
            this.timeRange = new TimeRange(this.TimeRange.Start, this.TimeRange.End);

            // One tick is added to the data's end because the span test is half-open (Start <= t <
            // End). Without it, rows stamped exactly at the last data time would be excluded.
            var dr = this.InputTable.GetDataTimeRange();
            dr.End = dr.End.AddTicks(1);

            // DateTime.MinValue and DateTime.MaxValue act as open bounds and are replaced by the
            // table's actual first and last times.
            if (this.timeRange.Start == DateTime.MinValue) {
                this.timeRange.Start = dr.Start;
            }

            if (this.timeRange.End == DateTime.MaxValue) {
                this.timeRange.End = dr.End;
            }

            if (this.InputTable == null || this.InputTable == GenericTable.Empty ||
                this.InputTable.DateTimeColumn == null || this.variableNames == null || this.variableNames.Count == 0) {
                this.Value = null;
                return;
            }

            this.timeContext = this.TimeContext != null ? this.TimeContext : new TimeContext();

            EvaluateByAggregation();
        }

        #endregion // Public methods

        #region Private methods

        /// <summary>
        /// Walks every row once and keeps rows whose date lies in [Start, End). For a span of days
        /// 1 to 31 with rows on day 5 (3), day 20 (null) and day 32 (7), the first column gets the
        /// values 3 and 0, and day 32 is ignored.
        /// </summary>
        private void EvaluateByAggregation() {
            var n = this.variableNames.Count;
            var s = new StatisticsItem[n];
            var timei = new GenericPropertyInfo(this.InputTable.DateTimeColumn.Name);
            var vis = new GenericPropertyInfo[n];
            int i;
            for (i = 0; i < n; i++) {
                s[i] = new StatisticsItem();
                vis[i] = new GenericPropertyInfo(variableNames[i]);
            }

            DateTime tv;
            int j;
            object vv;
            object t;
            double vd;
            foreach (var x in this.InputTable) {
                t = timei.GetValue(x);
                // Rows with no date are skipped entirely.
                if (t != null) {
                    tv = (DateTime)t;
                    if (this.timeRange.Start <= tv && tv < this.timeRange.End) {
                        for (j = 0; j < n; j++) {
                            vv = vis[j].GetValue(x);
                            // A missing value counts as 0, so it still adds to counts and averages
                            // instead of being skipped.
                            if (vv == null) {
                                vv = 0d;
                            }

                            vd = (double)vv;
                            s[j].Add(vd);
                        }
                    }
                }
            }

            var r = new double[n];
            for (i = 0; i < n; i++) {
                // Each column is aggregated separately with the same rule, and the result keeps
                // the order of variableNames.
                r[i] = s[i].AggregateValue(AggregationRule);
            }

            if (this.singleVariable) {
                this.Value = r[0];
                return;
            }

            this.Value = r;
        }
        
        #endregion // Private methods
    } // AggregationInTimeRange
}
