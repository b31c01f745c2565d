/*
 * Wraps any sequence of items as a table and then adds one column per given parameter, filled with
 * that parameter's default value.
 */
namespace Velrania.Data
{
    using System.Collections;
    using System.Collections.Generic;
    using ComponentArt.Win.DataVisualization.Data;

    public class GenericTableFromGenericSource : GenericTableFromIEnumerable, ISelfPopulatingGenericTable
    {
        public GenericTableFromGenericSource(IEnumerable items, IEnumerable<GenericTableParameter> parameters) : base(items)
        {
            foreach (var p in parameters)
            {
                // The parameter's Id becomes the column name, and its DefaultValue is the value
                // that column receives.
                this.AddParameterColumn(p.Id, p.DefaultValue);
            }
        }
    }
}
