/*
 * Derives the time range covered by a table's date-time column. Expression wires a table into this
 * function. When the table has rows and a date-time column, Evaluate takes the table's data range
 * and moves End forward by one tick.
 */
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class TimeRangeFromTable : Function
    {
        public static ValueExpression Expression(ValueExpression tableVE)
        {
            return ValueExpression.FromOutputPoint(
                PartExpression.FromFunction("TimeRangeFromTable"
                    , tableVE
                    )
                , "Value");
        }

        public TimeRangeFromTable()
        {
        }

        [InputProperty]
        public GenericTable InputTable { get; set; }

        public override void Evaluate()
        {
            if( IsDefined(InputTable) && InputTable.Rows != null && InputTable.DateTimeColumn != null )
            {
                TimeRange tr = InputTable.GetDataTimeRange();
                // The extra tick keeps the last row inside a half-open [Start, End) range such as
                // the one the time filter applies. A last row at 12:00:00 gives an End of 12:00:00
                // plus 100 nanoseconds.
                tr.End = tr.End.AddTicks(1);
                Value = tr;
            }
        }
    }
}
