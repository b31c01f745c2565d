/*
 * Returns the name of the column that the input table treats as its date/time column, or null when
 * the table has none.
 */
using System.Windows;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class DateColumnName : Velrania.Parts.Function
    {
        #region Synthetic expression

        public static Velrania.Parts.ValueExpression Expression(Velrania.Parts.ValueExpression tableVE) {
            var functionName = "DateColumnName";
            var pe = Velrania.Parts.PartExpression.FromFunction(functionName,
                new Velrania.Parts.ValueExpression[] { tableVE, }
            );
            return Velrania.Parts.ValueExpression.FromOutputPoint(pe, "Value");
        }

        #endregion // Synthetic expression

        [Velrania.Parts.RequiredInputProperty]
        public GenericTable InputTable { get; set; }

        /// <summary>
        /// A null InputTable leaves Value as it was. A table without a date/time column sets Value
        /// to null.
        /// </summary>
        public override void Evaluate() {
            
            if (this.InputTable != null ) {
                var dateColumn = this.InputTable.DateTimeColumn;
                if (dateColumn != null) {
                    this.Value = dateColumn.Name;
                } else {
                    this.Value = null;
                }
            }
        }    
    } // DateColumnName
}
