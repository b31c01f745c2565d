/*
 * Splits a table into groups by the string value of a category field and turns the value column of
 * each group into its own time-dependent series. Expression wires the table, the category field,
 * the value field and the global time context into this function. Evaluate returns an empty array
 * when the table has no rows. It returns null when there is no date-time column or when anything
 * throws. Otherwise it returns one series per group, with the group's category value as the series
 * Id.
 */
using System.Collections.Generic;
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.ComputationParts.Velrania.ComputingPart;

namespace Velrania.Functions
{
    public class MultipleDynamicTimeVariableFromTable : Function
    {
        public static ValueExpression Expression(ValueExpression tableVE, string seriesFieldName, string valueFieldName)
        {
            return ValueExpression.FromOutputPoint(
                PartExpression.FromFunction("MultipleDynamicTimeVariableFromTable"
                    , tableVE
                    , ValueExpression.FromValue(seriesFieldName)
                    , ValueExpression.FromValue(valueFieldName)
                    , SpecialExpression.GlobalTimeContext()
                    )
                , "Value");
        }

        public MultipleDynamicTimeVariableFromTable()
        {
        }

        [RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        [RequiredInputProperty]
        public string SeriesField { get; set; }

        [RequiredInputProperty]
        public string ValueField { get; set; }

        [RequiredInputProperty]
        public TimeContext TimeContext { get; set; }

        public override void Evaluate()
        {
            try
            {
                // If either field name is null or empty, or the table is null, Value is not
                // assigned.
                if (!string.IsNullOrEmpty(ValueField) 
                    && !string.IsNullOrEmpty(SeriesField)
                    && InputTable != null)
                {
                    // MoveNext on the row enumerator detects a table with no rows without counting
                    // them.
                    if (InputTable == GenericTable.Empty || !InputTable.Rows.GetEnumerator().MoveNext())
                    {
                        Value = new TimeDependentVariable[0];
                        return;
                    }

                    GenericTableColumn dateColumn = InputTable.DateTimeColumn;
                    // A missing date-time column gives null, not an empty array, so callers can
                    // tell "no time axis" apart from "no rows".
                    if (dateColumn == null)
                    {
                        Value = null;
                        return;
                    }
                    var gtGroupping = new GenericTableGroupping(InputTable);
                    // The partitioned grouping replaces the variable. Each GroupItems entry holds
                    // the rows for one distinct value of SeriesField.
                    gtGroupping = gtGroupping.PartitionByStringField(SeriesField);
                    List<TimeDependentVariable> tdvList = new List<TimeDependentVariable>();
                    var gpiSeriesField = new GenericPropertyInfo(SeriesField);
                    foreach (GenericTableGrouppingItem item in gtGroupping.GroupItems)
                    {
                        // The category value is read from the group's GroupValue through
                        // SeriesField. With SeriesField "Region" and rows for East and West, this
                        // gives two series with Ids "East" and "West".
                        var seriesValue = gpiSeriesField.GetValue(item.GroupValue);
                        var items = item.GroupItems;
                        
                        var gtItem = new GenericTableFromIEnumerable(items);
                        // Every group table takes the time unit that the whole input table reports
                        // for the time context, so all series share one unit.
                        gtItem.InputDataTimeUnit = InputTable.GetInputDataTimeUnit(TimeContext);
                        var tdvItem = TimeDependentVariable.CreateFromGenerictable(gtItem, ValueField, TimeContext);
                        // A null category value makes ToString throw. The outer catch then turns
                        // the whole result into null.
                        tdvItem.Id = seriesValue.ToString();
                        tdvList.Add(tdvItem);
                    }
                    Value = tdvList.ToArray();
                }
            }
            catch
            {
                Value = null;
            }
        }
    }
}
