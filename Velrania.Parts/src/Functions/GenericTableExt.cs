/*
 * Extension methods that record which table a derived table came from and split a table by a
 * category column. The source id is kept in the table's Attributes under "OriginalTableId".
 * Reading it falls back to the table's own Id when no such entry exists.
 */
using System;
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public static class GenericTableExt
    {
        /// <summary>
        /// When table T is split, each part returns T's Id here. When a part is split again, its
        /// parts still return T's Id, because PartitionByCategoryField copies this value and not
        /// the part's own Id.
        /// </summary>
        public static string GetOriginalTableId(this GenericTable table)
        {
            if (table == null)
                throw new ArgumentNullException("table");
            object id;
            if (table.Attributes.TryGetValue("OriginalTableId", out id))
            {
                return id.ToString();
            }
            return table.Id;
        }

        public static void SetOriginalTableId(this GenericTable table, string originalTableId)
        {
            if (table == null)
                throw new ArgumentNullException("table");
            table.Attributes["OriginalTableId"] = originalTableId;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, when the column does not exist.
        /// </summary>
        public static Dictionary<string, GenericTable> PartitionByCategoryField(this GenericTable table, string fieldName)
        {
            var buckets = new Dictionary<string, List<object>>();
            GenericTableColumn column = table.GetColumnByName(fieldName);
            if (column == null)
            {
                return null; 
            }
            foreach (var item in table.Rows)
            {
                // Rows are grouped by the string form of the cell value, so the int 1 and the
                // string "1" share one bucket. A null cell value makes ToString throw. Within a
                // bucket, rows keep the order of the source table.
                var key = column.GetValue(item).ToString();
                List<object> itemsInBucket;
                if (!buckets.TryGetValue(key, out itemsInBucket))
                {
                    itemsInBucket = new List<object>();
                    buckets[key] = itemsInBucket;
                }
                itemsInBucket.Add(item);
            }
            var result = new Dictionary<string, GenericTable>();
            foreach (var item in buckets)
            {
                // Each bucket becomes its own table and is stamped with the source's original id.
                var gtItem = new GenericTableFromIEnumerable(item.Value);
                gtItem.SetOriginalTableId(table.GetOriginalTableId());
                result[item.Key] = gtItem;
            }
            return result;
        }
    }
}
