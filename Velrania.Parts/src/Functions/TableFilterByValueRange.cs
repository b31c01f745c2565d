/*
 * Keeps only the rows of a table whose numeric value in a named column lies in an inclusive range.
 * Evaluate runs only when both the table and the field are defined. It first turns InputTable into
 * a GenericTable in place. It then wraps the filtered rows in a new table and copies the source's
 * time unit and date-time column name onto it.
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
  public class TableFilterByValueRange : Function
    {
        private object filterValue = undefinedValue;

        public TableFilterByValueRange()
        {
            // These defaults cover the whole double range, so when no bounds are set, every row of
            // a numeric column passes.
            Minimum = double.MinValue;
            Maximum = double.MaxValue;
        }

        [RequiredInputProperty]
        public object InputTable { get; set; }

        [InputProperty]
        public string FilterField { get; set; }

        [InputProperty]
        public double Minimum { get; set; }

        [InputProperty]
        public double Maximum { get; set; }

        public override void Evaluate()
        {
            // When the table or the field is undefined, Value is not assigned here.
            if (IsDefined(InputTable) && IsDefined(FilterField))
            {
                // PrepareInputTable overwrites the InputTable property itself. After this call the
                // property holds the GenericTable form instead of the raw sequence.
                PrepareInputTable();

                if (InputTable == GenericTable.Empty)
                {
                    Value = GenericTable.Empty;
                    return;
                }
                var outputTable = new GenericTableFromIEnumerable(Filtered());
                var tableSource = InputTable as GenericTable;
                if (tableSource != null)
                {
                    outputTable.InputDataTimeUnit = tableSource.InputDataTimeUnit;
                    outputTable.DateTimeColumnName = tableSource.DateTimeColumnName; 
                }
                Value = outputTable; 
            }
        }

        public override string ToString()
        {
            return this.Signature;
        }

        private void PrepareInputTable()
        {
            AssertArgumentType("InputTable", InputTable, typeof(GenericTable), typeof(IEnumerable));

            if (InputTable is GenericTable)
            {
                InputTable = InputTable as GenericTable;
            }
            else if (InputTable is IEnumerable)
            {
                InputTable = new GenericTableFromIEnumerable(InputTable as IEnumerable);
            }
            else
            {
                InputTable = null;
            }
        }

        IEnumerable<object> Filtered()
        {
            if (InputTable == null || object.ReferenceEquals(InputTable, GenericTable.Empty))
                yield break;

            GenericTable table = InputTable as GenericTable;

            if (string.IsNullOrEmpty(FilterField))
                yield break;

            GenericTableColumn valueColumn = table.GetColumnByName(FilterField);

            if (valueColumn == null || !table.NumericColumns.Contains(valueColumn))
                yield break;

            foreach (var item in table)
            {
                double value = Convert.ToDouble(valueColumn.GetValue(item));
                // Both ends are inclusive, unlike the time filter. With Minimum 10 and Maximum 20,
                // the values 10 and 20 are kept and 20.5 is dropped.
                if (Minimum <= value && value <= Maximum)
                {
                    yield return item;
                }
            }
        }
    }
}
