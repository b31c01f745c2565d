/*
 * Turns one column of a table into a single time-dependent series. Expression wires the table, the
 * value field name and the global time context into this function. Evaluate maps the shared Empty
 * table to TimeDependentVariable.Empty and otherwise builds the series from the table and time
 * context.
 */
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.ComputationParts.Velrania.ComputingPart;

namespace Velrania.Functions
{
    public class TimeVariableFromTable : Function
    {
        public static ValueExpression Expression(ValueExpression tableVE, string valueField)
        {
            return ValueExpression.FromOutputPoint(
                PartExpression.FromFunction("TimeVariableFromTable"
                    , tableVE
                    , ValueExpression.FromValue(valueField)
                    , SpecialExpression.GlobalTimeContext()
                    )
                , "Value");
        }

        public TimeVariableFromTable()
        {
        }

        [InputProperty]
        public GenericTable InputTable { get; set; }

        [InputProperty]
        public string ValueField { get; set; }

        [InputProperty]
        public TimeContext TimeContext { get; set; }

        public override void Evaluate()
        {
            try
            {
                // When the field or the table is undefined or null, Value is not assigned.
                if (IsDefined(ValueField) && IsDefined(InputTable) && InputTable != null)
                {
                    if (InputTable == GenericTable.Empty)
                    {
                        Value = TimeDependentVariable.Empty;
                    }
                    else
                    {
                        TimeDependentVariable result = TimeDependentVariable.CreateFromGenerictable(InputTable, ValueField, TimeContext);
                        Value = result;
                    }
                }
            }
            catch
            {
                Value = null;
            }
        }
    }
}
