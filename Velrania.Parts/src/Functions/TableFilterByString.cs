/*
 * Filters a table to the rows whose filter-column text equals one of the selected strings. The
 * filter column comes from FilterTargets entries of the form "tableId.field" that match the
 * table's original id. Rows are grouped once by their trimmed column text into a cache of
 * sub-tables, which is cleared when a different table instance arrives or the filter field
 * changes. Evaluate then returns the full table, one cached partition, or several partitions
 * joined in selection order.
 */
using System;
using System.Collections.Generic;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using System.Collections.ObjectModel;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class TableFilterByString : Function
    {
        private GenericTable inputTable;
        /// <summary>
        /// Trimmed column text to the rows with that text; null means it must be rebuilt on next
        /// use.
        /// </summary>
        private Dictionary<string, GenericTable> filteredTables;
        /// <summary>
        /// Set while building the cache when the table is empty or has no column for the filter
        /// field.
        /// </summary>
        private bool filterFieldDoesNotExist = false;
        private string filterField;

        public static ValueExpression Expression(ValueExpression tableVE, string filterName)
        {
            PartExpression filterSP = PartExpression.FromSignature(filterName);
            ValueExpression filterTargetsVE = ValueExpression.FromOutputPoint(filterSP, "FilterTargets");
            ValueExpression selectedStringsVE = ValueExpression.FromOutputPoint(filterSP, "SelectedStrings");
            const string fSignature = "TableFilterByString";
            PartExpression source = PartExpression.FromFunction(fSignature,
                new ValueExpression[] { tableVE, filterTargetsVE, selectedStringsVE });
            return ValueExpression.FromOutputPoint(source, "Value");
        }

        public TableFilterByString() { }

        [RequiredInputProperty]
        public GenericTable InputTable
        {
            get { return inputTable; }
            // Setting the input only clears the cache when a different table instance is supplied.
            set { PrepareInputTable(value); }
        }

        [InputProperty]
        public IList<string> FilterTargets { get; set; }

        [InputProperty]
        public IList<string> SelectedStrings { get; set; }

        public override void Evaluate()
        {
            // No selection is treated as a single empty string, which selects the whole table.
            if (SelectedStrings == null) SelectedStrings = new string[] { "" };
            if (FilterTargets == null || SelectedStrings == null)
                return;
            if (inputTable == null)
            {
                Value = null;
                return;
            }
            CheckArguments();
            PrepareFilterField();
            PrepareFilterCache();
            DoFiltering();
        }

        public override string ToString()
        {
            return Signature;
        }

        private void PrepareInputTable(GenericTable inputTable)
        {
            if (inputTable != this.inputTable)
            {
                this.inputTable = inputTable;
                filteredTables = null;
            }
        }

        private void CheckArguments()
        {
        }

        /// <summary>
        /// The first target whose table part equals the table's original id decides the field; with
        /// no match the previous field is kept. For example, "Sales.Region" on a table with id
        /// "Sales" gives "Region". Each target is expected to contain a dot.
        /// </summary>
        private void PrepareFilterField()
        {
            string filterField = this.filterField;
            string id = inputTable.GetOriginalTableId();

            foreach (string aTarget in FilterTargets)
            {
                string[] target = aTarget.Split('.');
                if (target[0].Trim() == id)
                {
                    filterField = target[1].Trim();
                    break;
                }
            }
            // Changing the field invalidates the cache, since it was grouped by the old column.
            if (filterField != this.filterField)
            {
                filteredTables = null;
                this.filterField = filterField;
            }

        }

        private void DoFiltering()
        {
            if (InputTable == null)
            {
                Value = null;
                return;
            }
            
            if (InputTable == GenericTable.Empty)
            {
                Value = GenericTable.Empty;
                return;
            }

            PrepareFilterCache();
            // An empty cache yields an empty table when the filter field exists; a missing field
            // falls through to the full-input case below.
            if (filteredTables.Count == 0 && !filterFieldDoesNotExist)
            {
                Value = GenericTable.Empty;
                return;
            }

            // An empty selection, or a single empty string, returns the input table itself.
            if (ReturningFulInputTable)
            {
                Value = inputTable;
                return;
            }

            GenericTable inputCopy;

            // A single selection is an exact lookup after trimming; for example " East " finds the
            // "East" partition, and an unknown string gives an empty table.
            if (SelectedStrings.Count == 1)
            {
                if (!filteredTables.TryGetValue(SelectedStrings[0].Trim(), out inputCopy))
                {
                    Value = GenericTable.Empty;
                    return;
                }
            }
            else
            {
                inputCopy = FilteredMultiple();
            }

            // For a single selection inputCopy is the cached partition itself, so these settings
            // are written onto the cache entry.
            inputCopy.InputDataTimeUnit = inputTable.InputDataTimeUnit;
            inputCopy.DateTimeColumnName = inputTable.DateTimeColumnName;
            inputCopy.SetOriginalTableId(this.InputTable.GetOriginalTableId());

            Value = inputCopy;
        }


        private GenericTable FilteredMultiple()
        {
            Collection<object> copy = new Collection<object>();
            // Partitions are appended in selection order; a string listed twice adds its rows
            // twice, and unknown strings are skipped.
            foreach (string selectedString in SelectedStrings)
            {
                GenericTable aFilterParition;
                if (filteredTables.TryGetValue(selectedString.Trim(), out aFilterParition))
                {
                    foreach (object instance in aFilterParition)
                        copy.Add(instance);

                }
            }
            return new GenericTableFromIEnumerable(copy);
        }

        private bool ReturningFulInputTable
        {
            get
            {
                return filterFieldDoesNotExist ||
                SelectedStrings.Count == 0 ||
                SelectedStrings.Count == 1 && SelectedStrings[0] == string.Empty;
            }
        }

        private void PrepareFilterCache()
        {
            // A filled cache is reused; an empty one is rebuilt on every call.
            if (filteredTables != null && filteredTables.Count > 0) return;
            filteredTables = new Dictionary<string, GenericTable>();

            GenericTableColumn filterByColumn = null;

            if (inputTable == null || inputTable == GenericTable.Empty)
                filterFieldDoesNotExist = true;
            else
            {
                if (!string.IsNullOrEmpty(filterField))
                    filterByColumn = inputTable.GetColumnByName(filterField);
                filterFieldDoesNotExist = filterByColumn == null;
            }
            if (filterFieldDoesNotExist)
                return;

            Dictionary<string, Collection<object>> lFilteredTablesMemberList = new Dictionary<string, Collection<object>>();
            GenericPropertyInfo propInfo = filterByColumn.PropertyInfo;
            foreach (object curInstance in inputTable.Rows)
            {
                object curValue = propInfo.GetValue(curInstance);
                if (curValue != null)
                {
                    // Values are trimmed and empty or null text is dropped, so rows without a
                    // value never appear in any partition.
                    string curString = curValue.ToString().Trim();
                    if (!string.IsNullOrEmpty(curString))
                    {
                        Collection<object> coll = null;
                        if (!lFilteredTablesMemberList.TryGetValue(curString, out coll))
                        {
                            coll = new Collection<object>();
                            lFilteredTablesMemberList.Add(curString, coll);
                        }
                        coll.Add(curInstance);
                    }
                }
            }

            foreach (KeyValuePair<string, Collection<object>> kvp in lFilteredTablesMemberList)
            {
                // Each partition carries the source table's time unit and original id so later
                // steps treat it like the source.
                GenericTableFromIEnumerable cGenTableFromIEnumerable = new GenericTableFromIEnumerable(kvp.Value);
                cGenTableFromIEnumerable.InputDataTimeUnit = inputTable.InputDataTimeUnit;
                filteredTables[kvp.Key] = cGenTableFromIEnumerable;
                cGenTableFromIEnumerable.SetOriginalTableId(inputTable.GetOriginalTableId());
            }
        }
    }
}
