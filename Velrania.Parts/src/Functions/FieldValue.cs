/*
 * Reads one numeric value from an input, which may be a number, a string, a record or a
 * collection. With a field name it uses the first element of a collection and returns a plain
 * number directly or reads the named property from that element. Without a field name it sums the
 * numeric elements of a collection, or the double-typed properties of a DynamicTypeTimeRangeItem,
 * or converts the input itself. Values that cannot be read or converted give Undefined.
 */
using System;
using System.Collections.Generic;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class FieldValue : Function
    {
        /// <summary>
        /// Builds the expression node for this function from the data and a constant field name, in
        /// the order of the input properties, and exposes its "Value" output point.
        /// </summary>
        public static ValueExpression Expression(ValueExpression dataVE, string fieldName)
        {
            const string fSignature = "FieldValue";


            PartExpression source = PartExpression.FromFunction(fSignature, new ValueExpression[] { dataVE, ValueExpression.FromValue(fieldName) } );
            return ValueExpression.FromOutputPoint(source, "Value");
        }

        public FieldValue()
        {

        }

        [InputProperty()]
        public object InputData { get; set; }

        [InputProperty()]
        public string FieldName { get; set; }

        public static object Undefined = SpecialValue.Undefined;

        public override void Evaluate()
        {
            // When the input is null or Undefined nothing is assigned, so Value keeps whatever it
            // held before.
            if (InputData != null && InputData != SpecialValue.Undefined)
            {
                if (!string.IsNullOrEmpty(FieldName))
                {
                    object obj = InputData;
                    // Only the first element is read. A string input is itself IEnumerable, so obj
                    // becomes its first char and falls through to the property lookup below.
                    if (InputData is System.Collections.IEnumerable)
                    {
                        foreach (object val in InputData as System.Collections.IEnumerable)
                        {
                            obj = val;
                            break;
                        }
                    }
                    // A plain number is returned as it stands and FieldName is ignored. For
                    // example, a list whose first element is 3 (int) gives 3.0.
                    if (obj is double || obj is int || obj is decimal || obj is long || obj is float || obj is short)
                    {
                        Value = Convert.ToDouble(obj);
                        return;
                    }
                    else if (obj is string)
                    {
                        double parsed;
                        if (double.TryParse((string)obj, out parsed))
                            Value = parsed;
                        else
                            Value = Undefined;
                        return;
                    }

                    // Any failure reading the named property, such as a missing field, becomes
                    // Undefined instead of an exception.
                    GenericPropertyInfo PI = new GenericPropertyInfo(FieldName);
                    try
                    {
                        Value = PI.GetValue(obj);
                    }
                    catch
                    {
                        Value = Undefined;
                    }
                }
                else
                {
                    // Every element of a collection must convert to double; a single element that
                    // fails aborts the whole sum and gives Undefined, not a partial total.
                    try
                    {
                        if (InputData is System.Collections.IEnumerable)
                        {
                            double sum = 0;
                            foreach (object val in InputData as System.Collections.IEnumerable)
                            {
                                double d = Convert.ToDouble(val);
                                sum += d;
                            }
                            Value = sum;
                        }
                        else if (InputData is DynamicTypeTimeRangeItem)
                        {
                            DynamicTypeTimeRangeItem item = InputData as DynamicTypeTimeRangeItem;
                            double d = 0;
                            foreach (GenericPropertyInfo PI in item.DynamicType.GetProperties())
                            {
                                if (PI.PropertyType == typeof(double))
                                {
                                    d += (double)PI.GetValue(InputData);
                                }
                            }
                            Value = d;
                        }
                        else
                        {
                            Value = Convert.ToDouble(InputData);
                        }
                    }
                    catch
                    {
                        Value = Undefined;
                    }
                }
            }
        }
    }
}
