/*
 * Aggregates several numeric variables of a table, either into one row per category or into one
 * row per time interval and category. Evaluate checks the inputs, fixes the time range and time
 * unit, builds the output row type from the date, category and variable fields, splits the table
 * by category and then runs one of the two aggregation paths. The category split is cached and
 * reused while the same input table instance is supplied. Each variable uses the aggregation kind
 * at the same position in AggregationRules. The result is a GenericTableFromIEnumerable of
 * DynamicInstance rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System.Collections.ObjectModel;

namespace Velrania.Functions
{
    public class MultipleAggregations : Function
    {
        private TimeRange timeRange;
        private TimeUnit timeUnit;
        private TimeContext timeContext;
        private GenericPropertyInfo datePIIn, datePIOt, catPIIn, catPIOt;
        private int nVars;
        private GenericPropertyInfo[] varsPIIn, varsPIOt;
        private DynamicType outputType;
        private GenericTable inputTable;
        /// <summary>
        /// Category value to rows with that value; when no category field is set it holds one entry
        /// with key "" mapping to the whole table.
        /// </summary>
        private Dictionary<string, GenericTable> sourcePartition;
        private string partitionCategoryField;

        /// <summary>
        /// Builds the expression node with the constant settings and appends the global time
        /// context as the last argument, matching the TimeContext input.
        /// </summary>
        public static ValueExpression Expression(
            ValueExpression inputTableVE, bool aggregateByTime,
            string aggregationCategoryField,
            IList<string> variableNames,
            IList<AggregationKind> aggregationRules,
            ValueExpression timeUnitVE,
            ValueExpression timeRangeVE
            )
        {
            const string fSignature = "MultipleAggregations";

            PartExpression source = PartExpression.FromFunction(fSignature, new ValueExpression[] {
                inputTableVE,
                ValueExpression.FromValue(aggregateByTime),
                ValueExpression.FromValue(aggregationCategoryField),
                ValueExpression.FromValue(variableNames),
                ValueExpression.FromValue(aggregationRules),
                timeUnitVE, timeRangeVE,
                    Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeContext()
                });
            return ValueExpression.FromOutputPoint(source, "Value");
        }

        public MultipleAggregations()
        {

        }

        [RequiredInputProperty()]
        public GenericTable InputTable { get; set; }

        [InputProperty()]
        public bool AggregateByTime { get; set; }

        [InputProperty()]
        public string AggregationCategoryField { get; set; }

        [InputProperty()]
        public IList<string> VariableNames { get; set; }

        [InputProperty()]
        public IList<AggregationKind> AggregationRules { get; set; }

        [InputProperty()]
        public TimeUnit TimeUnit
        {
            get { return timeUnit; }
            set { timeUnit = value; }
        }

        [InputProperty()]
        public TimeRange TimeRange { get; set; }

        [InputProperty()]
        public TimeContext TimeContext { get; set; }

        public override void Evaluate()
        {
            // A missing time range returns early and leaves the previous Value untouched, unlike
            // the other missing inputs below, which clear it.
            if (TimeRange == null)
                return;

            if (InputTable == null || InputTable == GenericTable.Empty ||
                VariableNames == null || VariableNames.Count == 0)
            {
                Value = null;
                return;
            }
            // The data end gets one extra tick so that the last row's timestamp falls inside a
            // half-open range whose End is exclusive.
            timeRange = new TimeRange(TimeRange.Start, TimeRange.End);
            TimeRange dataTimeRange = InputTable.GetDataTimeRange();
            dataTimeRange.End = dataTimeRange.End.AddTicks(1);
            // MinValue and MaxValue act as open bounds and are replaced by the data's own start or
            // end.
            if (timeRange.Start == DateTime.MinValue)
                timeRange.Start = dataTimeRange.Start;
            if (timeRange.End == DateTime.MaxValue)
                timeRange.End = dataTimeRange.End;
            timeContext = TimeContext ?? new TimeContext();
            timeUnit = TimeUnit;
            if (timeUnit == TimeUnit.NotSpecified)
                timeUnit = InputTable.GetInputDataTimeUnit(timeContext);
            outputType = new DynamicType();
            GenericTableColumn DateTimeColumn = InputTable.DateTimeColumn;
            // Without a date column only category aggregation is possible, so the time path is
            // switched off.
            if (DateTimeColumn == null)
                AggregateByTime = false;
            if (AggregateByTime)
            {
                outputType.AddProperty(DateTimeColumn.Name, typeof(DateTime));
                datePIIn = new GenericPropertyInfo(DateTimeColumn.Name);
                datePIOt = new GenericPropertyInfo(DateTimeColumn.Name);
            }
            if (!string.IsNullOrEmpty(AggregationCategoryField))
            {
                outputType.AddProperty(AggregationCategoryField, typeof(string));
                catPIIn = new GenericPropertyInfo(AggregationCategoryField);
                catPIOt = new GenericPropertyInfo(AggregationCategoryField);
            }
            else
            {
                catPIIn = null;
                catPIOt = null;
            }
            // Every variable becomes a double property of the output type, after the optional date
            // and category properties.
            nVars = VariableNames.Count;
            varsPIIn = new GenericPropertyInfo[nVars];
            varsPIOt = new GenericPropertyInfo[nVars];
            for (int iVar = 0; iVar < nVars; iVar++)
            {
                outputType.AddProperty(VariableNames[iVar], typeof(double));
                varsPIIn[iVar] = new GenericPropertyInfo(VariableNames[iVar]);
                varsPIOt[iVar] = new GenericPropertyInfo(VariableNames[iVar]);
            }
            // Both aggregation paths read sourcePartition, so the split must happen first.
            PartitionByCategoryField();
            if (AggregateByTime)
                EvaluateAggregationsByTimeUnits();
            else
                EvaluateAggregationsByCategoryOnly();
        }

        private void PartitionByCategoryField()
        {
            // The cache is keyed on the table reference and the category field; the same instance
            // supplied again with the same field reuses the earlier split.
            if (sourcePartition != null && inputTable == InputTable && partitionCategoryField == AggregationCategoryField)
                return;
            inputTable = InputTable;
            partitionCategoryField = AggregationCategoryField;
            if (string.IsNullOrEmpty(AggregationCategoryField))
            {
                sourcePartition = new Dictionary<string, GenericTable>();
                sourcePartition[""] = InputTable;
                return;
            }
            // The split itself is done by the table for the given category field.
            sourcePartition = InputTable.PartitionByCategoryField(AggregationCategoryField);
        }

        private void EvaluateAggregationsByTimeUnits()
        {
            Collection<object> OutputCollection = new Collection<object>();
            foreach (string category in sourcePartition.Keys)
            {
                GenericTable partitionedTable = sourcePartition[category];
                Collection<object> tableAggregates = CollectAggregatesByTimeUnit(partitionedTable);
                if (tableAggregates != null)
                    foreach (object item in tableAggregates)
                    {
                        // Category is written after the per-interval rows are built, because
                        // CollectAggregatesByTimeUnit knows nothing about the category.
                        if (catPIOt != null)
                            catPIOt.SetValue(item, category);
                        OutputCollection.Add(item);
                    }
            }
            Value = new GenericTableFromIEnumerable(OutputCollection);
        }

        private Collection<object> CollectAggregatesByTimeUnit(GenericTable InputTable)
        {
            Collection<object> retCollection = new Collection<object>();
            int nVars = VariableNames.Count;
            // Each partition is clipped to the overall time range and cut into intervals of the
            // chosen unit, so partitions may produce different sets of intervals.
            TimeRange inputDataTimeRange = InputTable.GetDataTimeRange();
            inputDataTimeRange.End = inputDataTimeRange.End.AddTicks(1);
            inputDataTimeRange = TimeRange.Intersection(inputDataTimeRange, timeRange);
            IEnumerable<TimeRange> lTimeRanges = inputDataTimeRange.GetTimeRanges(timeUnit, timeContext);

            Collection<Tuple<TimeRange, StatisticsItem[]>> AggData = new Collection<Tuple<TimeRange, StatisticsItem[]>>();
            foreach (TimeRange time in lTimeRanges)
            {
                StatisticsItem[] statistics = new StatisticsItem[nVars];
                for (int i = 0; i < nVars; i++)
                {
                    statistics[i] = new StatisticsItem();
                }
                AggData.Add(new Tuple<TimeRange, StatisticsItem[]>(time, statistics));
            }
            int nIntervals = AggData.Count;
            //Mapping instances
            if (nIntervals == 0)
                return null;
            inputDataTimeRange.Start = AggData[0].Item1.Start;
            inputDataTimeRange.End = AggData[nIntervals - 1].Item1.End;
            // Average interval length in days, used to guess a row's bucket before the exact
            // correction below.
            double aggregationIntervalSinceTS = (inputDataTimeRange.End - inputDataTimeRange.Start).TotalDays / nIntervals;
            GenericPropertyInfo pDT = new GenericPropertyInfo(InputTable.DateTimeColumn.Name);
            GenericPropertyInfo[] myPIIn = new GenericPropertyInfo[nVars];
            for (int i = 0; i < nVars; i++)
            {
                myPIIn[i] = new GenericPropertyInfo(VariableNames[i]);
            }
            object objDT;
            DateTime dt;
            int it;
            double value;
            foreach (object instance in InputTable)
            {
                objDT = pDT.GetValue(instance);
                if (objDT == null)
                    continue;
                dt = (DateTime)objDT;
                if (dt < inputDataTimeRange.Start || dt >= inputDataTimeRange.End)
                    continue;

                // Guess the bucket from the average width, clamp it, then step back or forward
                // until the row lies inside it. For example, three monthly intervals from Jan 1 to
                // Apr 1 span 90 days, 30 per interval; a row on Jan 31 gives 30 / 30 = 1, and
                // since Jan 31 is before the Feb 1 start the first loop moves it to 0.
                it = (int)((dt - inputDataTimeRange.Start).TotalDays / aggregationIntervalSinceTS);
                it = Math.Max(0, Math.Min(AggData.Count - 1, it));
                while (it > 0 && dt < AggData[it].Item1.Start)
                {
                    it--;
                }
                while (it < AggData.Count - 1 && dt >= AggData[it].Item1.End)
                {
                    it++;
                }
                for (int i = 0; i < nVars; i++)
                {
                    // Each variable value is cast straight to double, so the column must hold
                    // doubles.
                    value = (double)myPIIn[i].GetValue(instance);
                    AggData[it].Item2[i].Add(value);
                }
            }
            DynamicPropertyInfo pDOut = outputType.GetPropertyInfo(InputTable.DateTimeColumn.Name);
            DynamicPropertyInfo[] pOut = new DynamicPropertyInfo[nVars];
            for (int i = 0; i < nVars; i++)
            {
                pOut[i] = outputType.GetPropertyInfo(VariableNames[i]);
            }
            foreach (Tuple<TimeRange, StatisticsItem[]> tuple in AggData)
            {
                DynamicInstance item = outputType.CreateInstance();
                // Every interval yields a row, including intervals with no data, and is stamped
                // with its start time.
                pDOut.SetValue(item, tuple.Item1.Start);
                for (int i = 0; i < nVars; i++)
                {
                    // When there are fewer rules than variables, the extra variables use the first
                    // rule; with rules {Sum} and three variables all three are summed.
                    AggregationKind aggKind = AggregationRules.Count > i ? AggregationRules[i] : AggregationRules[0];
                    pOut[i].SetValue(item, tuple.Item2[i].AggregateValue(aggKind));
                }
                retCollection.Add(item);
            }
            return retCollection;
        }

        private void EvaluateAggregationsByCategoryOnly()
        {
            // Without a category field there is nothing to group by in this path, so the result is
            // null.
            if (catPIOt == null)
            {
                Value = null;
                return;
            }
            int nVars = VariableNames.Count;
            List<object> outputList = new List<object>();
            foreach (string category in sourcePartition.Keys)
            {
                DynamicInstance item = outputType.CreateInstance();
                outputList.Add(item);
                catPIOt.SetValue(item, category);
                for (int iVar = 0; iVar < nVars; iVar++)
                {
                    StatisticsItem aggregate = new StatisticsItem();
                    foreach (object record in sourcePartition[category])
                    {
                        // Every row of the partition goes into one StatisticsItem, then the rule
                        // at the same index turns it into the single output value.
                        double value = (double)varsPIIn[iVar].GetValue(record);
                        aggregate.Add(value);
                    }
                    double retValue = aggregate.AggregateValue(AggregationRules.Count > iVar ? AggregationRules[iVar] : AggregationRules[0]);
                    varsPIOt[iVar].SetValue(item, retValue);
                }
            }

            Value = new GenericTableFromIEnumerable(outputList);

        }
    }
}
