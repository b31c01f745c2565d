/*
 * Sums up numeric columns of a table, either per distinct value of one category column or over all
 * rows when the category name is "*". EvaluateAccumulatedTable reads each row once and adds every
 * chosen column's value to a StatisticsItem kept for that row's category. Evaluate then builds a
 * row type with ComputeRowType and writes one output row per category. Each row holds the
 * aggregated double, or the raw StatisticsItem when AggregationKind is None. Output columns take
 * their labels and attributes from the matching input columns. When no aggregation fields are
 * given, CheckAggregationFieldNames fills them with the table's numeric columns before any other
 * step uses them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;

namespace Velrania.Functions {
    public class AggregationByCategoryField : Velrania.Parts.Function {
        #region Syntethic expression

        /// <summary>
        /// The arguments go in the same order as the input properties are declared below, and the
        /// result is read from the function's "Value" output point.
        /// </summary>
        public static Velrania.Parts.ValueExpression Expression(Velrania.Parts.ValueExpression inputTableVE, AggregationKind aggregationKind, string categoryFieldName, IList<string> aggregationFieldNames) {
            var functionName = "AggregationByCategoryField";
            var pe = Velrania.Parts.PartExpression.FromFunction(functionName,
                new Velrania.Parts.ValueExpression[] { inputTableVE,
                    Velrania.Parts.ValueExpression.FromValue(aggregationKind),
                    Velrania.Parts.ValueExpression.FromValue(categoryFieldName),
                    Velrania.Parts.ValueExpression.FromValue(aggregationFieldNames),
                    });
            return Velrania.Parts.ValueExpression.FromOutputPoint(pe, "Value");
        }

        #endregion // Syntethic expression

        #region Public Properties

        [Velrania.Parts.RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        [Velrania.Parts.InputProperty]
        public AggregationKind AggregationKind { get; set; }

        /// <summary>
        /// The special value "*" turns off grouping: every row falls into one group keyed "*", and
        /// the output has no category column.
        /// </summary>
        [Velrania.Parts.InputProperty]
        public string CategoryFieldName { get; set; }

        /// <summary>
        /// A null or empty list is replaced by all numeric column names of the input table during
        /// accumulation, so the property can change as a side effect of Evaluate.
        /// </summary>
        [Velrania.Parts.InputProperty]
        public IList<string> AggregationFieldNames { get; set; }

        #endregion // Public Properties

        #region Public Methods

        public override void Evaluate() {
            if (InputTable == null) {
                Value = null;
                return;
            }

            // Accumulation must run before the Count check below, because it is what fills
            // AggregationFieldNames when none were supplied.
            var r = EvaluateAccumulatedTable();
            if (r == null || r.Count == 0 || this.AggregationFieldNames.Count == 0) {
                Value = GenericTable.Empty;
                return;
            }

            var n = this.AggregationFieldNames.Count;
            // The double type only applies when aggregating; with AggregationKind None,
            // ComputeRowType gives the value columns the StatisticsItem type instead.
            var rowType = ComputeRowType(typeof(double));
            DynamicPropertyInfo categoryProperty = null;
            if (this.CategoryFieldName != "*") {
                categoryProperty = rowType.GetPropertyInfo(this.CategoryFieldName);
            }

            var propertyInfos = new DynamicPropertyInfo[n];
            int i;
            for (i = 0; i < n; i++) {
                propertyInfos[i] = rowType.GetPropertyInfo(this.AggregationFieldNames[i]);
            }

            var rowList = new System.Collections.ObjectModel.Collection<DynamicInstance>();
            DynamicInstance itemInstance;
            int j;
            object itemValue;
            foreach (var item in r) {
                itemInstance = new DynamicInstance(rowType);
                if (categoryProperty != null) {
                    categoryProperty.SetValue(itemInstance, item.Key);
                }

                for (j = 0; j < n; j++) {
                    // With None, the whole StatisticsItem is stored, so a caller can pick its own
                    // statistic later.
                    if (this.AggregationKind == AggregationKind.None) {
                        itemValue = item.Value[j];
                    }
                    else {
                        itemValue = item.Value[j].AggregateValue(this.AggregationKind);
                    }
                    propertyInfos[j].SetValue(itemInstance, itemValue);
                }

                rowList.Add(itemInstance);
            }

            // The None case returns a bare collection of row instances rather than a table, so no
            // labels or attributes are copied.
            if (this.AggregationKind == AggregationKind.None) {
                Value = rowList;
                return;
            }

            // With "*" the dictionary has exactly one key, so the result is that single row object
            // itself rather than a one-row table.
            if (this.CategoryFieldName == "*") {
                Value = rowList[0];
                return;
            }

            if (this.InputTable == GenericTable.Empty) {
                Value = GenericTable.Empty;
                return;
            }

            // Attributes and Label are copied from the input so that the aggregated columns
            // display like their source columns.
            var t = new GenericTableFromIEnumerable(rowList);
            if (categoryProperty != null) {
                t.GetColumnByName(this.CategoryFieldName).Attributes 
                    = this.InputTable.GetColumnByName(this.CategoryFieldName).Attributes;
                t.GetColumnByName(this.CategoryFieldName).Label 
                    = this.InputTable.GetColumnByName(this.CategoryFieldName).Label;
            }

            for (j = 0; j < n; j++) {
                t.GetColumnByName(this.AggregationFieldNames[j]).Attributes 
                    = this.InputTable.GetColumnByName(this.AggregationFieldNames[j]).Attributes;
                t.GetColumnByName(this.AggregationFieldNames[j]).Label 
                    = this.InputTable.GetColumnByName(this.AggregationFieldNames[j]).Label;
            }

            Value = t;
        }

        #endregion // Public Methods

        #region Private Methods

        /// <summary>
        /// Returns a map from category value to an array of StatisticsItem, where index k matches
        /// AggregationFieldNames[k]. For example, with category "Region", field "Sales" and rows
        /// (East,10), (West,5), (East,20), the map is East→[{10,20}] and West→[{5}]. A totalling
        /// aggregation then gives 30 for East and 5 for West.
        /// </summary>
        protected Dictionary<object, StatisticsItem[]> EvaluateAccumulatedTable() {
            try {
                var r = new Dictionary<object, StatisticsItem[]>();
                if (this.InputTable == null || this.InputTable == GenericTable.Empty) {
                    return r;
                }

                CheckAggregationFieldNames(this.InputTable);
                var n = this.AggregationFieldNames.Count;
                if (n == 0) {
                    return r;
                }

                StatisticsItem[] sim = null;
                GenericPropertyInfo pi = null;
                GenericPropertyInfo valuei = null;
                var valueis = new GenericPropertyInfo[n];
                // A null pi marks the "*" mode, which the row loop tests to put every row under
                // the "*" key.
                if (this.CategoryFieldName != "*") {
                    pi = new GenericPropertyInfo(this.CategoryFieldName);
                }

                int k;
                for (k = 0; k < n; k++) {
                    valueis[k] = new GenericPropertyInfo(this.AggregationFieldNames[k]);
                }

                object p;
                int myi, myj;
                double myvalue;
                foreach (var value in this.InputTable) {
                    p = null;
                    try {
                        // Rows whose category cannot be read, or whose read throws, are skipped
                        // for all fields.
                        if (pi == null) {
                            p = "*";
                        }
                        else if (pi.CanGetValue(value)) {
                            p = pi.GetValue(value);
                        }
                        else {
                            continue;
                        }
                    }
                    catch {
                        continue;
                    }

                    // A category seen for the first time gets fresh items, one per field. Later
                    // rows of that category add to the same array.
                    if (!r.TryGetValue(p, out sim)) {
                        sim = new StatisticsItem[n];
                        for (myi = 0; myi < n; myi++) {
                            sim[myi] = new StatisticsItem();
                        }

                        r[p] = sim;
                    }

                    // Each field is read on its own. Numeric values are converted to double, and
                    // a null, non-convertible value or failed read is dropped for that field alone,
                    // so item counts can differ between fields of one category.
                    for (myj = 0; myj < n; myj++) {
                        try {
                            valuei = valueis[myj];
                            if (valuei.CanGetValue(value)) {
                                var rawValue = valuei.GetValue(value);
                                if (rawValue != null) {
                                    myvalue = Convert.ToDouble(rawValue, System.Globalization.CultureInfo.InvariantCulture);
                                    sim[myj].Add(myvalue);
                                }
                            }
                        }
                        catch {
                        }
                    }
                }

                return r;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Builds the output row shape: an optional string category column, then one column per
        /// aggregation field in list order. The value columns use valueType, except under
        /// AggregationKind None, where they use StatisticsItem.
        /// </summary>
        protected DynamicType ComputeRowType(Type valueType) {
            var n = this.AggregationFieldNames.Count;
            var rowType = new DynamicType();

            if (this.CategoryFieldName != "*") {
                rowType.AddProperty(this.CategoryFieldName, typeof(string));
            }

            var propertyInfos = new DynamicPropertyInfo[n];
            for (var i = 0; i < n; i++) {
                if (this.AggregationKind == AggregationKind.None) {
                    propertyInfos[i] = rowType.AddProperty(this.AggregationFieldNames[i], typeof(StatisticsItem));
                }
                else {
                    propertyInfos[i] = rowType.AddProperty(this.AggregationFieldNames[i], valueType);
                }
            }

            return rowType;
        }

        /// <summary>
        /// Leaves a non-empty list untouched. Otherwise it assigns every numeric column name of
        /// inputTable, so an empty list means aggregate all numeric columns.
        /// </summary>
        private void CheckAggregationFieldNames(GenericTable inputTable) {
            if (AggregationFieldNames != null && AggregationFieldNames.Count > 0) {
                return;
            }

            var l = new Collection<string>();
            foreach (var c in inputTable.NumericColumns) {
                l.Add(c.Name);
            }

            AggregationFieldNames = l;
        }
        
        #endregion // Private Methods
    } // AggregationByCategoryField
}
