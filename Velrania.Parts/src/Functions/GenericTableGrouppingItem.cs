/*
 * Holds one group of a table partition: the group's key values in GroupValue and the group's rows
 * in GroupItems.
 */
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections;

namespace Velrania.Functions
{
    public class GenericTableGrouppingItem
    {
        public DynamicInstance GroupValue;
        public IEnumerable GroupItems = new List<object>();
    }

}
