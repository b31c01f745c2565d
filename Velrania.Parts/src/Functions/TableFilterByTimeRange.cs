/*
 * Keeps only the rows of a table whose date-time value lies in a half-open time range. Expression
 * builds the graph node that wires a table, a field name and a range into this function. The
 * InputTable setter turns any GenericTable or IEnumerable into a GenericTable and keeps it in a
 * private field. Evaluate then deals with null and empty tables and picks the filter column. It
 * wraps the filtered rows in a new table that keeps the source's time unit and date-time column
 * name.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class TableFilterByTimeRange : Function
    {
        /// <summary>
        /// Builds an expression whose "Value" output is this function applied to the table, the
        /// field name as a constant and the time range, in that argument order.
        /// </summary>
        public static ValueExpression Expression(ValueExpression inputTableVE
            , string filterField
            , ValueExpression timeRangeVE) 
        {
            return ValueExpression.FromOutputPoint(
                PartExpression.FromFunction("TableFilterByTimeRange"
                    , inputTableVE
                    , ValueExpression.FromValue(filterField)
                    , timeRangeVE
                    )
                , "Value");
        }
        private object filterValue = Function.undefinedValue;
        private GenericTable inputTable = null;

        public TableFilterByTimeRange()
        {
        }

        [RequiredInputProperty]
        public object InputTable
        {
            get
            {
                return inputTable;
            }
            // The value is converted when it is assigned, so the getter returns the GenericTable
            // form and not the object that was passed in.
            set
            {
                PrepareInputTable(value);
            }
        }

        [InputProperty]
        public string FilterField { get; set; }

        [InputProperty]
        public TimeRange TimeRange { get; set; }

        public override void Evaluate()
        {
            // A null table gives a null Value. The shared Empty instance is passed through
            // unchanged instead of being wrapped.
            if (inputTable == null)
            {
                Value = null;
                return;
            }
            if (inputTable == GenericTable.Empty)
            {
                Value = GenericTable.Empty;
                return;
            }

            // An empty field name is replaced by the table's date-time column name, and that
            // assignment stays on the property for later evaluations. A null FilterField skips
            // this step, and Filtered then falls back to the date-time column directly.
            if (FilterField == "")
            {
                if (inputTable.DateTimeColumn != null)
                    FilterField = inputTable.DateTimeColumn.Name;
                else
                {
                    Value = GenericTable.Empty;
                    return;
                }
            }
            // Filtered is an iterator, so its body runs only when the new table enumerates the
            // sequence, not at this line.
            var outputTable = new GenericTableFromIEnumerable(Filtered(inputTable, TimeRange));
            outputTable.InputDataTimeUnit = inputTable.InputDataTimeUnit; 
            outputTable.DateTimeColumnName = inputTable.DateTimeColumnName; 
            
            Value = outputTable; 
        }

        public override string ToString()
        {
            return this.Signature;
        }

        private void PrepareInputTable(object inputTable)
        {
            AssertArgumentType("InputTable", inputTable, typeof(GenericTable), typeof(IEnumerable));

            // The GenericTable test comes first, so a table is kept as it is and is only wrapped
            // when it is a plain sequence.
            if (inputTable is GenericTable)
            {
                this.inputTable = inputTable as GenericTable;
            }
            else if (inputTable is IEnumerable)
            {
                this.inputTable = new GenericTableFromIEnumerable(inputTable as IEnumerable);
            }
            else
            {
                this.inputTable = null;
            }
        }

        /// <summary>
        /// A row is kept when Start &lt;= t &lt; End. For a range from 1 Jan 00:00 to 2 Jan 00:00,
        /// a row at 1 Jan 23:59 is kept and a row at exactly 2 Jan 00:00 is dropped.
        /// </summary>
        IEnumerable<object> Filtered(GenericTable table, TimeRange r)
        {
            if (object.ReferenceEquals(table, GenericTable.Empty))
                yield break;

            GenericTableColumn timeColumn;
            if (string.IsNullOrEmpty(FilterField) )
                timeColumn = table.DateTimeColumn;
            else
                timeColumn = table.GetColumnByName(FilterField);

            // If the column is missing or does not hold DateTime values, no rows are yielded and
            // the result is an empty table rather than an error. The (DateTime) cast below depends
            // on this check.
            if (timeColumn == null || timeColumn.ValueType != typeof(DateTime))
                yield break;

            foreach (var item in table)
            {
                var t = (DateTime)timeColumn.GetValue(item);
                if (r.Start <= t && t < r.End)
                {
                    yield return item;
                }
            }
        }
    }
}
