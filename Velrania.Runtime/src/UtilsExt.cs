/*
 * Extension helpers that split dashboard field strings and total a table's numeric columns by
 * category. SmartSplit cuts a string on separators that sit outside any brackets. The FieldNames,
 * TableNames, TableNamesWithFilters and TableAndColumnNames helpers first break a string on commas
 * and then take the part before or after the first dot of each piece. Aggregate gathers every
 * numeric column of a GenericTable into StatisticsItem buckets, one bucket per value of a string
 * column, and then builds a new table from those buckets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;

namespace Velrania.Runtime
{
    public static class UtilsExt
    {
        /// <summary>
        /// Walks the string once and keeps a nesting counter that goes up on any of ( [ { and down
        /// on any of ) ] }. A separator ends a part only when the counter is zero or below. For
        /// example "Sum(a, b), [c, d]" split on ',' gives "Sum(a, b)" and "[c, d]", and the second
        /// part is then unwrapped to "c, d".
        /// </summary>
        public static string[] SmartSplit(this string d, params char[] splitChars)
        {
            var opens = new[] { '(', '[', '{' };
            var closes = new[] { ')', ']', '}' };

            var result = new List<string>();
            var nestLevel = 0;
            int start = 0;
            int i;
            for (i = 0; i < d.Length; i++)
            {
                if (opens.Contains(d[i]))
                {
                    nestLevel++;
                }
                else if (closes.Contains(d[i]))
                {
                    nestLevel--;
                }
                else if (nestLevel <= 0 && splitChars.Contains(d[i]))
                {
                    string part = d.Substring(start, i - start).Trim();
                    result.Add(part);
                    start = i + 1;
                }
            }

            // At this point i equals d.Length and start is never past it, so the text after the
            // last separator is always added. A trailing separator therefore gives a final empty
            // part.
            if (i >= start)
            {
                string part = d.Substring(start, i - start).Trim();
                result.Add(part);
            }

            // Remove surrounding brackets if the component brackets are left
            for (int j = 0; j < result.Count; j++)
            {
                var part = result[j];
                // The first and last characters only need to be some opener and some closer; they
                // are not checked as a matching pair. Exactly one character is removed from each
                // end, so "[[x]]" becomes "[x]" and "Sum(a)" is left alone because it starts with
                // a letter.
                if (part.Length > 0 && opens.Contains(part[0]) && closes.Contains(part[part.Length - 1]))
                {
                    part = part.Substring(1);
                    part = part.Substring(0, part.Length - 1);
                    result[j] = part;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Each comma piece keeps only the text between its first and second dots, cut at the first
        /// '!'. For example "Sales.Amount!x,Region" gives "Amount" and "". A piece with no dot
        /// becomes an empty string, so the result always has as many entries as there are comma
        /// pieces.
        /// </summary>
        public static string[] FieldNames(this string commaSeparatedInput)
        {
            string[] result = commaSeparatedInput.Split(new char[] { ',' });
            for (var i = 0; i < result.Length; i++)
            {
                string[] parts = result[i].Split(new[] { '.' });
                if (parts.Length > 1)
                {
                    result[i] = parts[1].Split(new[] { '!' })[0]; // remove filter if any
                }
                else
                {
                    result[i] = "";
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only the text before the first dot of each comma piece, so any '!' or '|' in that
        /// text is kept.
        /// </summary>
        public static string[] TableNamesWithFilters(this string commaSeparatedInput)
        {
            string[] result = commaSeparatedInput.Split(new char[] { ',' });
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = result[i].Split(new[] { '.' })[0];
            }
            return result;
        }

        public static string[] TableAndColumnNames(this string commaSeparatedInput)
        {
            return commaSeparatedInput.Split(new char[] { ',' });
        }
        /// <summary>
        /// Like TableNamesWithFilters, but the text before the first dot is also cut at the first
        /// '|'. For example "Orders|Id.Amount,Customers" gives "Orders" and "Customers".
        /// </summary>
        public static string[] TableNames(this string commaSeparatedInput)
        {
            string[] result = commaSeparatedInput.Split(new char[] { ',' });
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].Split(new[] { '.' })[0]
                    .Split(new char[] {'|'})[0];// remove OData $select if any
            }
            return result;            
        }

        /// <summary>
        /// Returns null when the element's data provider has no default time navigator element.
        /// </summary>
        public static string DefaultTimeNavigatorName(this GalleryElementBase ge)
        {
            return ge.DataProvider.DefaultTimeNavGE != null ? ge.DataProvider.DefaultTimeNavGE.Name : null;
        }

        /// <summary>
        /// Aggregates this table column values according to the provided rule.
        /// The aggregate operation is performed based of the specified category column.
        /// </summary>
        /// <param name="table">This table to aggregate.</param>
        /// <param name="categoryFieldName">The category column to perform aggregation on.
        /// It must be of string type otherwise the result will be null
        /// If the category is set to "*", the result will contain one aggregate row for the entire table</param>
        /// <param name="rule">The aggregate rule or the operation to perform.</param>
        /// <returns>The aggregate table.</returns>
        public static GenericTable Aggregate(
            this GenericTable table,
            string categoryFieldName,
            AggregationKind rule)
        {
            GenericTableColumn category = null;
            GenericPropertyInfo catInfo = null;
            // With "*" both category and catInfo stay null, so every row falls into the single key
            // "*" and no category attributes are copied later.
            if (categoryFieldName != "*")
            {
                category = table.GetColumnByName(categoryFieldName);

                // if the category other than the translated "*" is not a valid string column,
                // then return an empty result.
                if (category == null || category.ValueType != typeof(string))
                {
                    return null;
                }
                catInfo = category.PropertyInfo;
            }

            var numericColumns = table.NumericColumns;
            int nCols = numericColumns.Count;
            var propInfos = new GenericPropertyInfo[nCols];
            var colNames = new string[nCols];
            var operations = new string[nCols];

            for (int i = 0; i < nCols; i++)
            {
                colNames[i] = numericColumns[i].Name;
                propInfos[i] = numericColumns[i].PropertyInfo;
                operations[i] = "sum";
            }
            
            // Compute the aggregation result in a dictionary
            var results = new Dictionary<string, StatisticsItem[]>();

            // Rows are grouped under their category string in a dictionary. The first row with a
            // new key creates one StatisticsItem per numeric column. For example, rows (East,10),
            // (West,5), (East,3) on one column give East collecting 10 and 3, and West collecting
            // 5.
            foreach (var obj in table.Rows)
            {
                var valueKey = catInfo == null ? "*" : ((string)catInfo.GetValue(obj) ?? string.Empty);
                StatisticsItem[] statItems = null;
                if (!results.TryGetValue(valueKey, out statItems))
                {
                    statItems = new StatisticsItem[nCols];
                    for (int j = 0; j < nCols; j++)
                    {
                        statItems[j] = new StatisticsItem();
                    }
                    results.Add(valueKey, statItems);
                }
                for (int j = 0; j < nCols; j++)
                {
                    // The unboxing cast needs each numeric column value to be stored as a double.
                    var val = (double)propInfos[j].GetValue(obj);
                    statItems[j].Add(val);
                }
            }

            // Create a table from the aggregated results
            var opprop = new GenericPropertyInfo(rule.ToString());
            var dataType = new DynamicType();
            var dtStringprop = dataType.AddProperty(categoryFieldName, typeof(string));
            var dtNumericProps = new DynamicPropertyInfo[nCols];
            for (int i = 0; i < nCols; i++)
            {
                dtNumericProps[i] = dataType.AddProperty(colNames[i], typeof(double));
            }

            var dataRows = new System.Collections.ObjectModel.Collection<DynamicInstance>();
            foreach (var item in results)
            {
                var newRow = new DynamicInstance(dataType);
                dtStringprop.SetValue(newRow, item.Key);
                for (int i = 0; i < nCols; i++)
                {
                    // Reads, by reflection on the name given by the rule, that statistic from the
                    // column's StatisticsItem. Every numeric column in the result uses the same
                    // rule. The result has one row per distinct category value, in dictionary
                    // order.
                    dtNumericProps[i].SetValue(newRow, opprop.GetValue(item.Value[i]));
                }
                dataRows.Add(newRow);
            }

            var resultTable = new GenericTableFromIEnumerable(dataRows);

            // Copy Attributes and labels
            if (category != null)
            {
                // The result's category column is named after categoryFieldName, so the attributes
                // and label of the source column can be found in it by that name; the numeric
                // columns below keep their source names in the same way.
                resultTable.GetColumnByName(categoryFieldName).Attributes = category.Attributes;
                resultTable.GetColumnByName(categoryFieldName).Label = category.Label;
            }
            for (int i = 0; i < nCols; i++)
            {
                resultTable.GetColumnByName(colNames[i]).Attributes = table.GetColumnByName(colNames[i]).Attributes;
                resultTable.GetColumnByName(colNames[i]).Label = table.GetColumnByName(colNames[i]).Label;
            }

            return resultTable;
        }
    }
}
