/*
 * Stands in for ComponentArt's table model: GenericTable (named rows with typed columns, string
 * attributes, a date-time column, numeric and string columns and a row time unit; its rows can
 * also be read as GenericTableRows), GenericTableColumn, the marker
 * ISelfPopulatingGenericTable and GenericTableFromIEnumerable, which wraps any sequence (lazy
 * iterators included) and derives its columns on first use from the first row: the properties of
 * a DynamicInstance's type, else the public properties of the row's CLR type, else of the
 * sequence's element type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Data
{
    public interface ISelfPopulatingGenericTable
    {
    }

    public class GenericTableColumn
    {
        public GenericTableColumn()
        {
            Attributes = new Dictionary<string, object>();
        }

        public string Name { get; set; }
        public string Label { get; set; }
        public Type ValueType { get; set; }
        public GenericPropertyInfo PropertyInfo { get; set; }
        public Dictionary<string, object> Attributes { get; set; }

        /// <summary>
        /// A parameter column holds one constant value for every row.
        /// </summary>
        public bool IsParameter { get; set; }

        internal object ParameterValue { get; set; }

        public object GetValue(object row)
        {
            return IsParameter ? ParameterValue : PropertyInfo.GetValue(row);
        }
    }

    public class GenericTable : IEnumerable
    {
        /// <summary>
        /// The shared "no data" table; callers compare against it by reference.
        /// </summary>
        public static readonly GenericTable Empty = new GenericTable { Rows = new object[0] };

        private Collection<GenericTableColumn> columns;

        public GenericTable()
        {
            Attributes = new Dictionary<string, object>();
        }

        public string Id { get; set; }

        public Dictionary<string, object> Attributes { get; set; }

        public Collection<GenericTableColumn> Columns
        {
            get { return columns ?? (columns = CreateColumns()); }
            set { columns = value; }
        }

        public IEnumerable Rows { get; set; }

        public IEnumerator GetEnumerator()
        {
            return (Rows ?? new object[0]).GetEnumerator();
        }

        public IList<GenericTableColumn> NumericColumns
        {
            get { return Columns.Where(c => IsNumeric(c.ValueType)).ToList(); }
        }

        public IList<GenericTableColumn> StringColumns
        {
            get { return Columns.Where(c => c.ValueType == typeof(string)).ToList(); }
        }

        /// <summary>
        /// True when the table holds no rows.
        /// </summary>
        public bool IsNullOrEmpty()
        {
            return !GetEnumerator().MoveNext();
        }

        /// <summary>
        /// The rows, each able to read its cells by column.
        /// </summary>
        public IEnumerable<GenericTableRow> GenericRows()
        {
            foreach (var row in this)
                yield return new GenericTableRow(row);
        }

        public string DateTimeColumnName { get; set; }

        /// <summary>
        /// The column named by DateTimeColumnName, else the first DateTime column, else null.
        /// </summary>
        public GenericTableColumn DateTimeColumn
        {
            get
            {
                var named = string.IsNullOrEmpty(DateTimeColumnName) ? null : GetColumnByName(DateTimeColumnName);
                return named ?? Columns.FirstOrDefault(c => c.ValueType == typeof(DateTime));
            }
        }

        /// <summary>
        /// The time unit of the rows; TimeUnit.None when not known.
        /// </summary>
        public TimeUnit InputDataTimeUnit { get; set; }

        public GenericTableColumn GetColumnByName(string name)
        {
            return Columns.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// InputDataTimeUnit when set, else the unit that fits the smallest gap between distinct
        /// dates; None with fewer than two dates.
        /// </summary>
        public TimeUnit GetInputDataTimeUnit(TimeContext timeContext)
        {
            if (InputDataTimeUnit != TimeUnit.None)
                return InputDataTimeUnit;
            var dates = GetDates().Distinct().OrderBy(d => d).ToList();
            if (dates.Count < 2)
                return TimeUnit.None;
            double gap = double.MaxValue;
            for (int i = 1; i < dates.Count; i++)
                gap = Math.Min(gap, (dates[i] - dates[i - 1]).TotalDays);
            if (gap >= 365)
                return TimeUnit.Year;
            if (gap >= 89)
                return TimeUnit.Quarter;
            if (gap >= 28)
                return TimeUnit.Month;
            if (gap >= 7)
                return TimeUnit.Week;
            if (gap >= 1)
                return TimeUnit.Day;
            return TimeUnit.Hour;
        }

        /// <summary>
        /// A new range from the earliest to the latest date each call; null when there are none.
        /// </summary>
        public TimeRange GetDataTimeRange()
        {
            var dates = GetDates().ToList();
            if (dates.Count == 0)
                return null;
            return new TimeRange(dates.Min(), dates.Max());
        }

        /// <summary>
        /// The data range widened to whole periods of the row time unit. Throws when the rows
        /// have no time unit, as for tables that are not aggregated by time.
        /// </summary>
        public TimeRange GetDataTimeRangeAdustedToTimeUnit(TimeContext timeContext)
        {
            var unit = GetInputDataTimeUnit(timeContext);
            if (unit == TimeUnit.None)
                throw new InvalidOperationException("Table '" + Id + "' is not aggregated by a time unit.");
            var range = GetDataTimeRange();
            var level = timeContext.LevelMap[unit];
            return new TimeRange(level.Floor(timeContext, range.Start), level.Next(timeContext, level.Floor(timeContext, range.End)));
        }

        public virtual void Serialize(XmlElement parentNode)
        {
        }

        /// <summary>
        /// A list with one dictionary per table: Name, Columns (Name and Type) and Rows (one
        /// array of cells per row, in column order).
        /// </summary>
        public static object SerializeToJson(IEnumerable<GenericTable> tables)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (var table in tables)
            {
                var columns = table.Columns.ToList();
                var rows = new List<object[]>();
                foreach (var row in table)
                    rows.Add(columns.Select(c => c.GetValue(row)).ToArray());
                list.Add(new Dictionary<string, object>
                {
                    { "Name", table.Id },
                    { "Columns", columns.Select(c => new Dictionary<string, object> { { "Name", c.Name }, { "Type", c.ValueType == null ? null : c.ValueType.Name } }).ToList() },
                    { "Rows", rows }
                });
            }
            return list;
        }

        protected virtual Collection<GenericTableColumn> CreateColumns()
        {
            return new Collection<GenericTableColumn>();
        }

        private IEnumerable<DateTime> GetDates()
        {
            var column = DateTimeColumn;
            if (column == null)
                yield break;
            foreach (var row in this)
            {
                var value = column.GetValue(row);
                if (value is DateTime)
                    yield return (DateTime)value;
            }
        }

        private static bool IsNumeric(Type type)
        {
            return type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(short);
        }
    }

    public class GenericTableFromIEnumerable : GenericTable
    {
        private readonly Collection<GenericTableColumn> parameterColumns = new Collection<GenericTableColumn>();

        public GenericTableFromIEnumerable()
        {
            Rows = new object[0];
        }

        public GenericTableFromIEnumerable(IEnumerable items)
        {
            CreateFrom(items);
        }

        /// <summary>
        /// Replaces the rows; the columns are derived again on next use. The sequence is not
        /// enumerated here.
        /// </summary>
        protected void CreateFrom(IEnumerable items)
        {
            Rows = items ?? new object[0];
            Columns = null;
        }

        public void AddParameterColumn(string name, object value)
        {
            parameterColumns.Add(new GenericTableColumn
            {
                Name = name,
                Label = name,
                ValueType = value == null ? typeof(object) : value.GetType(),
                PropertyInfo = new GenericPropertyInfo(name, value == null ? typeof(object) : value.GetType()),
                IsParameter = true,
                ParameterValue = value
            });
            Columns = null;
        }

        protected override Collection<GenericTableColumn> CreateColumns()
        {
            var result = new Collection<GenericTableColumn>();
            object first = null;
            foreach (var row in this)
            {
                first = row;
                break;
            }

            var instance = first as DynamicInstance;
            if (instance != null)
            {
                foreach (var property in instance.DynamicType.GetProperties())
                    result.Add(new GenericTableColumn { Name = property.PropertyName, Label = property.PropertyName, ValueType = property.PropertyType, PropertyInfo = property });
            }
            else
            {
                Type type = first != null ? first.GetType() : GetElementType(Rows);
                if (type != null && type != typeof(object) && !typeof(DynamicInstance).IsAssignableFrom(type))
                {
                    foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (property.CanRead && property.GetIndexParameters().Length == 0)
                            result.Add(new GenericTableColumn { Name = property.Name, Label = property.Name, ValueType = property.PropertyType, PropertyInfo = new GenericPropertyInfo(property.Name, property.PropertyType) });
                    }
                }
            }

            foreach (var column in parameterColumns)
                result.Add(column);
            return result;
        }

        private static Type GetElementType(IEnumerable items)
        {
            var type = items.GetType();
            if (type.IsArray)
                return type.GetElementType();
            var enumerable = type.GetInterfaces().Concat(new[] { type })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }
    }

    public class GenericTableRow
    {
        public GenericTableRow(object row)
        {
            Row = row;
        }

        public object Row { get; private set; }

        public object GetValue(GenericTableColumn column)
        {
            return column.GetValue(Row);
        }
    }
}
