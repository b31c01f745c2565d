/*
 * Pivots a long table, with one row per series, x value and measurement, into a wide table with
 * one row per distinct x value and one double column per series. Evaluate first groups the input
 * rows by the text of the series-name field. It then builds a row type from the x field plus one
 * column per series name found. Finally it fills rows keyed by x value, so entries of different
 * series with the same x end up side by side.
 */
using System;
using System.Collections.Generic;
using Velrania.Parts;
using System.Windows;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections.ObjectModel;
using System.Linq;
using ComponentArt.Win.DataVisualization;

namespace Velrania.Functions
{
    public class DynamicSeriesTableConverter : Function
    {
        #region Synthetic expression

        public static Velrania.Parts.ValueExpression Expression(Velrania.Parts.ValueExpression tableVE, string seriesNameField, string valueField, Velrania.Parts.ValueExpression xFieldVE) {
                Velrania.Parts.ValueExpression seriesNameFieldVE = Velrania.Parts.ValueExpression.FromValue(seriesNameField);
                Velrania.Parts.ValueExpression valueFieldVE = Velrania.Parts.ValueExpression.FromValue(valueField);
                var functionName = "DynamicSeriesTableConverter";
                var pe = Velrania.Parts.PartExpression.FromFunction(functionName,
                    new Velrania.Parts.ValueExpression[] { 
                        tableVE, 
                        seriesNameFieldVE,
                        valueFieldVE,
                        xFieldVE
                    }
                );
                return Velrania.Parts.ValueExpression.FromOutputPoint(pe, "Value");
            }

        #endregion // Synthetic expression

        #region Public properties

        [RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        [RequiredInputProperty]
        public string SeriesNameField { get; set; }

        [RequiredInputProperty]
        public string ValueField { get; set; }

        [InputProperty]
        public string XField { get; set; }

        #endregion // Public properties

        #region Public methods

        public override void Evaluate() {
            if (InputTable == null) {
                Value = null;
                return;
            }
            else if (InputTable == GenericTable.Empty 
                || !InputTable.Rows.GetEnumerator().MoveNext()) {
                // A table that is the shared empty table, or that has no rows, yields the empty
                // table rather than null.
                Value = GenericTable.Empty;
                return;
            }

            // XField is declared optional, yet a missing one gives a null result just as the
            // required fields do.
            if (String.IsNullOrEmpty(SeriesNameField) || String.IsNullOrEmpty(ValueField) 
                || String.IsNullOrEmpty(XField)) {
                Value = null;
                return;
            }

            GenericPropertyInfo seriesNamePropertyInfo = new GenericPropertyInfo(this.SeriesNameField);
            GenericPropertyInfo valuePropertyInfo = new GenericPropertyInfo(this.ValueField);
            GenericPropertyInfo xFieldPropertyInfo = new GenericPropertyInfo(this.XField);
            // Groups rows by series name. Each distinct name becomes a column of the output, so
            // series names must be usable as property names.
            Dictionary<string, Collection<object>> rowGroup = new Dictionary<string, Collection<object>>();
            foreach (object row in this.InputTable.Rows) {
                // The series value is turned into text with ToString, so values that print the
                // same are merged into one series.
                object seriesNameValue = seriesNamePropertyInfo.GetValue(row);
                if (seriesNameValue == null) {
                    continue;
                }
                string seriesName = seriesNameValue.ToString();
                xFieldPropertyInfo.GetValue(row);
                Collection<object> collection = null;
                if (!rowGroup.TryGetValue(seriesName, out collection)) {
                    collection = new Collection<object>();
                    rowGroup[seriesName] = collection;
                }
                
                collection.Add(row);
            }

            // The x column keeps the input x field's type, and each series column is typed double.
            DynamicType rowType = new DynamicType();
            rowType.AddProperty(this.XField, xFieldPropertyInfo.PropertyType);
            foreach (string seriesName in rowGroup.Keys) {
                rowType.AddProperty(seriesName, typeof(double));
            }

            GenericPropertyInfo xPropertyInfo = new GenericPropertyInfo(this.XField);
            GenericPropertyInfo[] valuePropertyInfos = new GenericPropertyInfo[rowGroup.Count];
            string[] seriesNames = rowGroup.Keys.ToArray();
            for (int it = 0; it < seriesNames.Length; it++) {
                valuePropertyInfos[it] = new GenericPropertyInfo(seriesNames[it]);
            }

            // Output rows are keyed by x value. For example, rows (A,1,10), (B,1,20) and (A,2,30)
            // give x=1 with A=10 and B=20, and x=2 with A=30 and B left unset.
            Dictionary<object, object> rowDictionary = new Dictionary<object, object>();
            object nullXKey = new object();
            object xValue, valueValue, rowObj;
            for (int myi = 0; myi < seriesNames.Length; myi++) {
                foreach (object row in rowGroup[seriesNames[myi]]) {
                    xValue = xFieldPropertyInfo.GetValue(row);
                    valueValue = valuePropertyInfo.GetValue(row);
                    if (!rowDictionary.TryGetValue(xValue ?? nullXKey, out rowObj)) {
                        rowObj = rowType.CreateInstance();
                        xPropertyInfo.SetValue(rowObj, xValue);
                        rowDictionary[xValue ?? nullXKey] = rowObj;
                    }

                    // When a series has several rows with the same x value, the later row
                    // overwrites the earlier value.
                    valuePropertyInfos[myi].SetValue(rowObj, valueValue);
                }
            }

            // The result rows are the distinct x rows taken from the dictionary's values.
            Value = new GenericTableFromIEnumerable(rowDictionary.Values);
        }

        #endregion // Public methods
    }
}
