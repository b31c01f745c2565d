/*
 * Chooses the time unit for a table. Expression wires the table and the global time unit into this
 * function. Evaluate uses the global unit whenever it is not None, and otherwise uses the unit the
 * table reports for its input data.
 */
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.ComputationParts.Velrania.ComputingPart;

namespace Velrania.Functions
{
    public class TimeUnitFromTable : Function
    {
        public static ValueExpression Expression(ValueExpression tableVE)
        {
            return ValueExpression.FromOutputPoint(
                PartExpression.FromFunction("TimeUnitFromTable"
                    , tableVE
                    , SpecialExpression.GlobalTimeUnit()
                    )
                , "Value");
        }

        public TimeUnitFromTable()
        {
        }


        [InputProperty]
        public GenericTable InputTable { get; set; }

        [InputProperty]
        public TimeUnit GlobalTimeUnit { get; set; }

        public override void Evaluate()
        {
            if (GlobalTimeUnit != TimeUnit.None)
            {
                Value = GlobalTimeUnit;
            }
            else if( IsDefined(InputTable) && InputTable.Rows != null && InputTable.DateTimeColumn != null )
            {
                Value = InputTable.InputDataTimeUnit; 
            }
        }
    }
}
