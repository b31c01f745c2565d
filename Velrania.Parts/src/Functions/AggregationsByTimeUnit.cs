/*
 * Splits a table's time span into consecutive periods of one time unit and aggregates chosen
 * numeric columns within each period. Evaluate resolves the inputs: the column names, the span
 * (open bounds replaced by the data's span) and a TimeContext. EvaluateByAggregation gets the
 * periods from the span clipped to the data. It puts each row into its period with an estimated
 * index that is then corrected, aggregates every column per period, and returns one row per
 * period. Each row has a "TimeRange" column plus one double column per variable, wrapped with the
 * context and unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System.Collections.ObjectModel;

namespace Velrania.Functions
{
    public class AggregationsByTimeUnit : Velrania.Parts.Function
    {
        private IList<string> variableNames;
        private TimeRange timeRange;
        private TimeUnit timeUnit;
        private TimeContext timeContext;

        #region Synthetic expression

        public static Velrania.Parts.ValueExpression Expression(Velrania.Parts.ValueExpression inputTableVE, object variableNames, Velrania.Parts.ValueExpression timeUnitVE, Velrania.Parts.ValueExpression timeRangeVE, AggregationKind aggregationRule) {
            var functionName = "AggregationsByTimeUnit";
            var pe = Velrania.Parts.PartExpression.FromFunction(functionName,
                new Velrania.Parts.ValueExpression[] { 
                    inputTableVE, 
                    Velrania.Parts.ValueExpression.FromValue(variableNames),
                    timeUnitVE,
                    timeRangeVE,
                    Velrania.Parts.ValueExpression.FromValue(aggregationRule),
                    Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeContext()
                }
            );
            return Velrania.Parts.ValueExpression.FromOutputPoint(pe, "Value");
        }

        #endregion // Synthetic expression

        #region Public Properties

        [Velrania.Parts.RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        [Velrania.Parts.InputProperty]
        public object VariableNames { get; set; }

        [Velrania.Parts.InputProperty]
        public TimeUnit TimeUnit {
            get { return this.timeUnit; }
            set { this.timeUnit = value; }
        }

        [Velrania.Parts.InputProperty]
        public TimeRange TimeRange { get; set; }

        [Velrania.Parts.InputProperty]
        public AggregationKind AggregationRule { get; set; }

        [Velrania.Parts.InputProperty]
        public TimeContext TimeContext { get; set; }

        #endregion // Public Properties

        #region Public Methods

        public override void Evaluate() {
            // A null TimeRange leaves Value untouched, while the other missing inputs below set it
            // to null.
            if (this.TimeRange == null) {
                return;
            }

            if (this.InputTable == null || this.InputTable == GenericTable.Empty)
            {
                this.Value = null;
                return;
            }

            // VariableNames may be a list, a single name, or null, which means all numeric
            // columns. Any other type returns without changing Value.
            if (VariableNames is IList<string>) {
                this.variableNames = this.VariableNames as IList<string>;
            }
            else if (VariableNames is string) {
                this.variableNames = new string[] { (string)this.VariableNames };
            }
            else if (VariableNames == null) {
                var l = new Collection<string>();
                foreach (var c in this.InputTable.NumericColumns) {
                    l.Add(c.Name);
                }

                this.variableNames = l;
            }
            else {
                return;
            }

            if (this.variableNames.Count == 0 || this.InputTable.DateTimeColumn == null) {
                this.Value = null;
                return;
            }

            this.timeRange = new TimeRange(this.TimeRange.Start, this.TimeRange.End);
            // The extra tick keeps rows at the data's last time inside the half-open period tests
            // used later.
            var dr = this.InputTable.GetDataTimeRange();
            dr.End = dr.End.AddTicks(1);

            if (this.timeRange.Start == DateTime.MinValue) {
                this.timeRange.Start = dr.Start;
            }

            if (this.timeRange.End == DateTime.MaxValue) {
                this.timeRange.End = dr.End;
            }

            // When no TimeContext is given, a default one is used both for splitting periods and
            // for the returned result.
            this.timeContext = this.TimeContext != null ? this.TimeContext : new TimeContext();
        
            this.timeUnit = this.TimeUnit;
            if (this.timeUnit == TimeUnit.Undefined) {
                this.timeUnit = this.InputTable.GetInputDataTimeUnit(this.timeContext);
            }

            EvaluateByAggregation();
        }

        #endregion // Public Methods

        #region Private Methods

        /// <summary>
        /// A period with no rows still yields an output row, aggregated from an empty
        /// StatisticsItem.
        /// </summary>
        private void EvaluateByAggregation() {
            var n = this.variableNames.Count;

            var tableRange = this.InputTable.GetDataTimeRange();
            tableRange.End = tableRange.End.AddTicks(1);
            // The data span is clipped to the requested span, so periods never cover time outside
            // either.
            tableRange = TimeRange.Intersection(tableRange, this.timeRange);

            // Each period gets its own StatisticsItem array, index-aligned with variableNames.
            var timeRanges = tableRange.GetTimeRanges(this.TimeUnit, this.timeContext);
            var rangesItemsList = new Collection<Tuple<TimeRange, StatisticsItem[]>>();
            StatisticsItem[] s;
            int i;
            foreach (var timeRange in timeRanges) {
                s = new StatisticsItem[n];
                for (i = 0; i < n; i++) {
                    s[i] = new StatisticsItem();
                }

                rangesItemsList.Add(new Tuple<TimeRange, StatisticsItem[]>(timeRange, s));
            }

            var nRanges = rangesItemsList.Count;
            // No periods means nothing to bucket, so Value becomes null.
            if (nRanges == 0) {
                this.Value = null;
                return;
            }

            // From here the row filter uses the outer edges of the first and last generated
            // period, not the clipped span, so the bucketing covers exactly the periods produced.
            tableRange.Start = rangesItemsList[0].Item1.Start;
            tableRange.End = rangesItemsList[nRanges - 1].Item1.End;

            // The mean period length in days gives a first guess of a row's period. This matters
            // when periods have unequal lengths, as months do.
            var avgRangeLength = (tableRange.End - tableRange.Start).TotalDays / nRanges;

            var itemTimeInfo = new GenericPropertyInfo(this.InputTable.DateTimeColumn.Name);
            var variableInfos = new GenericPropertyInfo[n];
            for (i = 0; i < n; i++) {
                variableInfos[i] = new GenericPropertyInfo(variableNames[i]);
            }

            object value;
            DateTime time;
            int idx, j;
            double dbl;
            foreach (var iv in this.InputTable) {
                value = itemTimeInfo.GetValue(iv);
                if (value != null) {
                    time = (DateTime)value;
                    if (tableRange.Start <= time && time < tableRange.End) {
                        // For example, periods of 31, 28 and 31 days average 30. A row 30 days
                        // after the start guesses index 1, but period 1 starts at day 31, so the
                        // backward walk moves it to 0.
                        idx = (int)((time - tableRange.Start).TotalDays / avgRangeLength);
                        idx = Math.Max(0, Math.Min(rangesItemsList.Count - 1, idx));

                        // The two walks correct the guess by moving down while the row is before
                        // the period start, then up while it is at or past the period end. Both
                        // rely on the periods being in ascending time order.
                        while (idx > 0 && time < rangesItemsList[idx].Item1.Start) {
                            idx--;
                        }

                        while (idx < rangesItemsList.Count - 1 && time >= rangesItemsList[idx].Item1.End) {
                            idx++;
                        }

                        for (j = 0; j < n; j++) {
                            // Numeric values are converted to double; null values are skipped.
                            value = variableInfos[j].GetValue(iv);
                            if (value != null) {
                                dbl = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                                rangesItemsList[idx].Item2[j].Add(dbl);
                            }
                        }
                    }
                }
            }

            // Output rows have a "TimeRange" column holding each period, then one double column
            // per variable in list order.
            var rowType = new DynamicType();
            var tagProperty = rowType.AddProperty("TimeRange", typeof(TimeRange));
            var outputPropertyInfos = new DynamicPropertyInfo[n];
            for (i = 0; i < n; i++) {
                outputPropertyInfos[i] = rowType.AddProperty(variableNames[i], typeof(double));
            }

            var rmList = new Collection<object>();
            DynamicInstance rv;
            foreach (var info in rangesItemsList) {
                rv = rowType.CreateInstance();
                tagProperty.SetValue(rv, info.Item1);
                for (j = 0; j < n; j++) {
                    outputPropertyInfos[j].SetValue(rv, info.Item2[j].AggregateValue(this.AggregationRule));
                }

                rmList.Add(rv);
            }

            // The rows are wrapped together with the resolved context and unit so that consumers
            // get the period granularity along with the values.
            this.Value = new EnumerableItemsByTimeUnit(rmList, null, this.timeContext, this.timeUnit);
        }

        #endregion // Private Methods
    } // AggregationsByTimeUnit
}
