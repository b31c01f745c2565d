/*
 * Turns several columns of a table into an array of time-dependent series, one per column.
 * Expression wires the table, the list of field names and the global time context into this
 * function. Evaluate returns an empty array for the shared Empty table. When no field list is
 * given, it uses every numeric column. It builds one series per name and sets the time context on
 * each.
 */
using System.Collections.Generic;
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.ComputationParts.Velrania.ComputingPart;

namespace Velrania.Functions
{
    public class MultipleTimeVariableFromTable : Function
    {
        public static ValueExpression Expression(ValueExpression tableVE, IList<string> valueFields)
        {
            return ValueExpression.FromOutputPoint(
                PartExpression.FromFunction("MultipleTimeVariableFromTable"
                    , tableVE
                    , ValueExpression.FromValue(valueFields)
                    , SpecialExpression.GlobalTimeContext()
                    )
                , "Value");
        }

        public MultipleTimeVariableFromTable()
        {
        }

        [RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        [InputProperty]
        public IList<string> ValueFields { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }

        public override void Evaluate()
        {
            try
            {
                if (IsDefined(ValueFields) && IsDefined(InputTable) && InputTable != null)
                {
                    if (InputTable == GenericTable.Empty)
                    {
                        Value = new TimeDependentVariable[0];
                        return;
                    }

                    IList<string> seriesNames = ValueFields;
                    // A null field list means every numeric column, in the order that
                    // NumericColumns returns them.
                    if (seriesNames == null)
                    {
                        seriesNames = new List<string>();
                        foreach (GenericTableColumn item in InputTable.NumericColumns)
                        {
                            seriesNames.Add(item.Name);
                        }
                    }
                    var result = new List<TimeDependentVariable>();

                    for (int i = 0; i < seriesNames.Count; i++) 
                    {
                        // Each name has its own try block, so a field whose series cannot be built
                        // is dropped silently. For fields A, B and C where B fails, the result is
                        // [A, C], and positions no longer match the input list.
                        try
                        {
                            result.Add(TimeDependentVariable.CreateFromGenerictable(InputTable, seriesNames[i], TimeContext));
                            // result.Count - 1 is the series just added, because this line runs
                            // only after Add succeeded. The context is set again on the series
                            // only when it is defined.
                            if (IsDefined(TimeContext))
                                result[result.Count - 1].TimeContext = TimeContext;
                        }
                        catch
                        {
                        }
                    }

                    Value = result.ToArray();
                }
            }
            catch
            {
                Value = null;
            }
        }
    }
}
