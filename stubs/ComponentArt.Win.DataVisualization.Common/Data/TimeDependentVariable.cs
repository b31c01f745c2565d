/*
 * Stands in for ComponentArt's time-dependent series: TimeDependentData (the shared base),
 * TimeDependentVariable (dated samples of one table field), TimeDependentCompositeVariable (several
 * variables side by side, and their total as one variable), TimeDependentComparison (a variable and
 * its comparison), and their results: DynamicTypeTimeRangeItem (one row per time range,
 * with a "TimeRange" property, one double per value and the sample count) and
 * EnumerableItemsByTimeUnit / TimeDependentDistributionRange (such rows per period of a time
 * unit). A value over a range is the sum of the samples dated in [Start, End).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Data
{
    public class DynamicTypeTimeRangeItem : DynamicInstance
    {
        public DynamicTypeTimeRangeItem(DynamicType dynamicType)
            : base(dynamicType)
        {
        }

        public int SampleCount { get; internal set; }
    }

    public class EnumerableItemsByTimeUnit : IEnumerable
    {
        public EnumerableItemsByTimeUnit(IEnumerable items, TimeDependentData variable, TimeContext timeContext, TimeUnit timeUnit)
        {
            Items = items;
            Variable = variable;
            TimeContext = timeContext;
            TimeUnit = timeUnit;
        }

        public IEnumerable Items { get; private set; }
        public TimeDependentData Variable { get; private set; }
        public TimeContext TimeContext { get; private set; }
        public TimeUnit TimeUnit { get; private set; }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class TimeDependentDistributionRange : EnumerableItemsByTimeUnit
    {
        public TimeDependentDistributionRange(IEnumerable items, TimeDependentData variable, TimeContext timeContext, TimeUnit timeUnit)
            : base(items, variable, timeContext, timeUnit)
        {
        }
    }

    public abstract class TimeDependentData
    {
        public string Id { get; set; }

        public TimeContext TimeContext { get; set; }

        /// <summary>
        /// A new range from the first to the last sample each call; null without samples.
        /// </summary>
        public abstract TimeRange InputDataTimeRange { get; }

        public DynamicTypeTimeRangeItem GetValueForRange(TimeRange range)
        {
            return GetValueForRange(range, CreateItemType());
        }

        /// <summary>
        /// One row per period of the unit that overlaps the range.
        /// </summary>
        public TimeDependentDistributionRange GetValuesInRange(TimeRange range, TimeUnit timeUnit)
        {
            var itemType = CreateItemType();
            var items = new Collection<object>();
            foreach (var period in range.GetTimeRanges(timeUnit, TimeContext ?? new TimeContext()))
                items.Add(GetValueForRange(period, itemType));
            return new TimeDependentDistributionRange(items, this, TimeContext, timeUnit);
        }

        internal abstract IEnumerable<string> ValueNames { get; }

        internal abstract IEnumerable<StatisticsItem> Collect(TimeRange range);

        private DynamicType CreateItemType()
        {
            var type = new DynamicType();
            type.AddProperty("TimeRange", typeof(TimeRange));
            foreach (var name in ValueNames)
                type.AddProperty(name, typeof(double));
            return type;
        }

        private DynamicTypeTimeRangeItem GetValueForRange(TimeRange range, DynamicType itemType)
        {
            var item = new DynamicTypeTimeRangeItem(itemType);
            var properties = itemType.GetProperties();
            properties[0].SetValue(item, new TimeRange(range.Start, range.End));
            int i = 1;
            foreach (var statistics in Collect(range))
            {
                properties[i++].SetValue(item, statistics.Sum);
                item.SampleCount += (int)statistics.Count;
            }
            return item;
        }
    }

    public class TimeDependentVariable : TimeDependentData
    {
        public static readonly TimeDependentVariable Empty = new TimeDependentVariable(new DateTime[0], new double[0]);

        private readonly DateTime[] times;
        private readonly double[] values;

        private TimeDependentVariable(DateTime[] times, double[] values)
        {
            Array.Sort(times, values);
            this.times = times;
            this.values = values;
        }

        /// <summary>
        /// The samples of one field, dated by the table's date-time column; null for a null table
        /// or a table without one. Rows with no date or no value are left out; a missing field
        /// throws.
        /// </summary>
        public static TimeDependentVariable CreateFromGenerictable(GenericTable table, string field, TimeContext timeContext)
        {
            var dateColumn = table == null ? null : table.DateTimeColumn;
            if (dateColumn == null)
                return null;
            var valueColumn = table.GetColumnByName(field);
            if (valueColumn == null)
                throw new ArgumentException("Table '" + table.Id + "' has no column '" + field + "'.");
            var times = new List<DateTime>();
            var values = new List<double>();
            foreach (var row in table)
            {
                var time = dateColumn.GetValue(row);
                var value = valueColumn.GetValue(row);
                if (time is DateTime && value != null)
                {
                    times.Add((DateTime)time);
                    values.Add(Convert.ToDouble(value));
                }
            }
            return new TimeDependentVariable(times.ToArray(), values.ToArray()) { Id = field, TimeContext = timeContext };
        }

        internal static TimeDependentVariable Combine(IEnumerable<TimeDependentVariable> variables, string id, TimeContext timeContext)
        {
            var list = variables.ToList();
            return new TimeDependentVariable(list.SelectMany(v => v.times).ToArray(), list.SelectMany(v => v.values).ToArray()) { Id = id, TimeContext = timeContext };
        }

        public override TimeRange InputDataTimeRange
        {
            get { return times.Length == 0 ? null : new TimeRange(times[0], times[times.Length - 1]); }
        }

        internal override IEnumerable<string> ValueNames
        {
            get { return new[] { "Value" }; }
        }

        internal override IEnumerable<StatisticsItem> Collect(TimeRange range)
        {
            var statistics = new StatisticsItem();
            int i = Array.BinarySearch(times, range.Start);
            if (i < 0)
                i = ~i;
            while (i > 0 && times[i - 1] == range.Start)
                i--;
            for (; i < times.Length && times[i] < range.End; i++)
                statistics.Add(values[i]);
            return new[] { statistics };
        }
    }

    public class TimeDependentCompositeVariable : TimeDependentData
    {
        private readonly List<TimeDependentVariable> variables = new List<TimeDependentVariable>();

        public void Add(TimeDependentVariable variable)
        {
            variables.Add(variable);
        }

        /// <summary>
        /// One variable holding the samples of all members, so its value over a range is their
        /// total.
        /// </summary>
        public TimeDependentVariable GetTotalVariable()
        {
            return TimeDependentVariable.Combine(variables, Id, TimeContext);
        }

        public override TimeRange InputDataTimeRange
        {
            get { return variables.Aggregate((TimeRange)null, (range, v) => TimeRange.Union(range, v.InputDataTimeRange)); }
        }

        /// <summary>
        /// One value per member, named by the member's Id.
        /// </summary>
        internal override IEnumerable<string> ValueNames
        {
            get { return variables.Select(v => v.Id); }
        }

        internal override IEnumerable<StatisticsItem> Collect(TimeRange range)
        {
            return variables.SelectMany(v => v.Collect(range));
        }
    }

    /// <summary>
    /// A variable and its comparison side by side: each range gives the value of both.
    /// </summary>
    public class TimeDependentComparison : TimeDependentCompositeVariable
    {
        public static TimeDependentComparison CreateFromVariables(TimeDependentVariable value, TimeDependentVariable comparison)
        {
            var result = new TimeDependentComparison { TimeContext = value.TimeContext ?? comparison.TimeContext };
            result.Add(value);
            result.Add(comparison);
            return result;
        }
    }
}
