/*
 * Splits the rows of a GenericTable into groups and reduces each group to one row of aggregates. A
 * grouping starts as a single group that holds every row and has a key with no properties. Each
 * partition call returns a new grouping in which every existing group is split further, by a
 * string column's values or by the periods of a TimeUnit, so calls can be chained. Each group
 * carries a DynamicInstance key, and its type gains one property per partition step, with the
 * earlier values copied in. Aggregate ends a chain by turning every group into a row with its key
 * plus one double per aggregated field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class GenericTableGroupping
    {
        /// <summary>
        /// All items share one key type, because each partition builds a single type for every
        /// group it creates. The methods below read that type from the first item.
        /// </summary>
        public List<GenericTableGrouppingItem> GroupItems = new List<GenericTableGrouppingItem>();

        /// <summary>
        /// With a table, the grouping starts with one group holding all rows and an empty key.
        /// Without a table it has no groups, which is how the partition methods start their
        /// results.
        /// </summary>
        public GenericTableGroupping(GenericTable table = null)
        {
            this.InputTable = table;
            if (table != null)
            {
                GroupItems.Add(new GenericTableGrouppingItem()
                {
                    GroupItems = table.Rows,
                    GroupValue = new DynamicInstance(new DynamicType())
                });
            }
        }

        public GenericTable InputTable { get; set; }

        public bool IsEmpty
        {
            // Empty means no groups at all, or a single group whose rows enumerate nothing.
            // Partitions never add groups without rows, so this covers every empty outcome.
            get { return GroupItems.Count == 0 || GroupItems.Count == 1 && !GroupItems[0].GroupItems.GetEnumerator().MoveNext(); }
        }

        public GenericTableGroupping PartitionByStringField(string fieldName)
        {
            GenericTableGroupping groupping = new GenericTableGroupping();
            groupping.InputTable = this.InputTable;

            // Both early exits return a grouping with no groups. A missing or non-string column
            // therefore yields an empty result rather than an exception.
            if (this.IsEmpty)
            {
                return groupping;
            }

            GenericTableColumn fieldColumn = InputTable.GetColumnByName(fieldName);
            if (fieldColumn == null || fieldColumn.ValueType != typeof(string))
            {
                return groupping;
            }

            // The new key type is the parent key's properties plus the partition field, typed
            // string.
            DynamicType newType = CopyType(GroupItems[0].GroupValue.DynamicType);
            newType.AddProperty(fieldName, typeof(string));
            GenericPropertyInfo pInfo = new GenericPropertyInfo(fieldName);

            for (int k = 0; k < GroupItems.Count; k++)
            {
                // Rows are bucketed by exact field value within each parent group. Group order
                // follows dictionary enumeration, not the order in which rows first appear.
                Dictionary<string, List<object>> groups = new Dictionary<string, List<object>>();
                foreach (var item in GroupItems[k].GroupItems)
                {
                    string key = (string)new GenericPropertyInfo(fieldName).GetValue(item);
                    // Rows with no value in the field are left out of every group.
                    if (key == null)
                    {
                        continue;
                    }
                    List<object> items;
                    if (!groups.TryGetValue(key, out items))
                    {
                        items = new List<object>();
                        groups[key] = items;
                    }
                    items.Add(item);
                }

                //add result groups
                foreach (var group in groups)
                {
                    DynamicInstance groupValue = newType.CreateInstance();
                    // The parent's key values are copied first and then the new field is set. A
                    // group split by A and then by B therefore carries both A and B.
                    CopyGroupValue(GroupItems[k].GroupValue, groupValue);
                    pInfo.SetValue(groupValue, group.Key);
                    GenericTableGrouppingItem groupItem = new GenericTableGrouppingItem()
                    {
                        GroupValue = groupValue,
                        GroupItems = group.Value
                    };
                    groupping.GroupItems.Add(groupItem);
                }
            }

            return groupping;
        }

        public GenericTableGroupping PartitionByDateField(TimeUnit timeUnit, TimeContext timeContext, TimeRange timeRange = null)
        {
            GenericTableGroupping groupping = new GenericTableGroupping();
            groupping.InputTable = this.InputTable;

            if (this.IsEmpty)
            {
                return groupping;
            }

            // The date partition always uses the table's designated DateTime column, not a named
            // field.
            GenericTableColumn fieldColumn = InputTable.DateTimeColumn;
            if (fieldColumn == null || fieldColumn.ValueType != typeof(DateTime))
            {
                return groupping;
            }

            string fieldName = fieldColumn.Name;
            // Without an explicit range, the span of the table's own data is used.
            if (timeRange == null)
            {
                timeRange = InputTable.GetDataTimeRange();
            }

            TimeNode[] timeNodes = timeContext.LevelMap[timeUnit].GetNodes(timeContext, timeRange.Start, timeRange.End);
            // startDates holds n+1 boundaries: each node's start and, last, the final node's end.
            // Node i therefore covers startDates[i] up to but not including startDates[i+1].
            DateTime[] startDates = new DateTime[timeNodes.Length + 1];

            for (int i = 0; i < timeNodes.Length; i++)
            {
                startDates[i] = timeNodes[i].Start;
            }
            startDates[timeNodes.Length] = timeNodes[timeNodes.Length - 1].End;

            // The average node length in days gives a first guess of a row's node without
            // searching all boundaries.
            double avgDays = (startDates[timeNodes.Length] - startDates[0]).TotalDays / timeNodes.Length;

            DynamicType newType = CopyType(GroupItems[0].GroupValue.DynamicType);
            newType.AddProperty(fieldName, typeof(DateTime));
            GenericPropertyInfo pInfo = new GenericPropertyInfo(fieldName);

            for (int k = 0; k < GroupItems.Count; k++)
            {
                List<List<object>> groups = new List<List<object>>();
                for (int i = 0; i < timeNodes.Length; i++)
                {
                    groups.Add(new List<object>());
                }

                foreach (var item in GroupItems[k].GroupItems)
                {
                    DateTime? d = (DateTime?)new GenericPropertyInfo(fieldName).GetValue(item);
                    // Rows with no date, or outside the half-open span from the first boundary to
                    // the last, are left out of every group.
                    if (d != null && d.Value >= startDates[0] && d.Value < startDates[timeNodes.Length])
                    {
                        // Example: nodes of 31, 28 and 31 days give an average of 30. A row 59
                        // days after the start gives floor(59/30) = 1. Boundary 2 lies at day 59,
                        // so the forward loop moves the index to 2. The backward loop covers
                        // guesses that overshoot.
                        int index = (int)Math.Floor((d.Value - startDates[0]).TotalDays / avgDays);
                        //adjust forward
                        while (index < timeNodes.Length && d.Value >= startDates[index + 1])
                        {
                            index++;
                        }
                        //adjust backward
                        while (index > 0 && d.Value < startDates[index])
                        {
                            index--;
                        }

                        List<object> items = groups[index];
                        items.Add(item);
                    }
                }

                //add result groups
                for (int i = 0; i < timeNodes.Length; i++)
                {
                    // Periods that received no rows produce no group. The output holds only
                    // populated periods, in time order within each parent.
                    if (groups[i] != null && groups[i].Count > 0)
                    {
                        DynamicInstance groupValue = newType.CreateInstance();
                        CopyGroupValue(GroupItems[k].GroupValue, groupValue);
                        // The key stores the start of the period the row fell into.
                        pInfo.SetValue(groupValue, timeNodes[i].Start);
                        GenericTableGrouppingItem groupItem = new GenericTableGrouppingItem()
                        {
                            GroupValue = groupValue,
                            GroupItems = groups[i]
                        };
                        groupping.GroupItems.Add(groupItem);
                    }
                }
            }

            return groupping;
        }

        private DynamicType CopyType(DynamicType dt)
        {
            DynamicType newType = new DynamicType();
            if (dt != null)
            {
                foreach (GenericPropertyInfo pInfo in dt.GetProperties())
                {
                    newType.AddProperty(pInfo.PropertyName, pInfo.PropertyType);
                }
            }

            return newType;
        }

        private void CopyGroupValue(DynamicInstance src, DynamicInstance dest)
        {
            DynamicType type1 = src.DynamicType;
            DynamicType type2 = dest.DynamicType;

            foreach (GenericPropertyInfo pInfo in type1.GetProperties())
            {
                var val = pInfo.GetValue(src);
                dest.GetPropertyInfo(pInfo.PropertyName).SetValue(dest, val);
            }
        }

        /// <summary>
        /// variableNames and aggregationRules are parallel lists: field j is reduced with rule j.
        /// The key type is read from the first group, so at least one group must exist.
        /// </summary>
        public GenericTable Aggregate(IList<string> variableNames, IList<AggregationKind> aggregationRules)
        {
            List<object> aggregations = new List<object>();
            int N = variableNames.Count;
            DynamicType newType = CopyType(GroupItems[0].GroupValue.DynamicType);
            for (int j = 0; j < N; j++)
            {
                newType.AddProperty(variableNames[j], typeof(double));
            }

            // pre-bind the property accessors
            GenericPropertyInfo[] rowAccessors = new GenericPropertyInfo[N];
            for (int j = 0; j < N; j++)
            {
                rowAccessors[j] = new GenericPropertyInfo(variableNames[j]);
            }

            for (int k = 0; k < GroupItems.Count; k++)
            {
                GenericTableGrouppingItem groupItem = GroupItems[k];
                DynamicInstance aggregateValue = newType.CreateInstance();

                CopyGroupValue(groupItem.GroupValue, aggregateValue);
                for (int j = 0; j < N; j++)
                {
                    StatisticsItem si = new StatisticsItem();
                    foreach (var row in groupItem.GroupItems)
                    {
                        // Each field value is unboxed as a double, so the field must hold doubles.
                        double value = (double)rowAccessors[j].GetValue(row);
                        si.Add(value);
                    }

                    // The accessor is bound by name only. The same instance can therefore read
                    // rows and write the aggregate into the new key type.
                    rowAccessors[j].SetValue(aggregateValue, si.AggregateValue(aggregationRules[j]));
                }
                aggregations.Add(aggregateValue);
            }

            var res = new GenericTableFromIEnumerable(aggregations);
            // The result is tied back to the id of the table the grouping came from.
            res.SetOriginalTableId(InputTable.Id);
            return res;
        }
    }
}
