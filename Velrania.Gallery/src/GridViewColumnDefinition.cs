/*
 * Definitions of the data grid elements' columns: a title, a column type, an aggregation and a
 * visibility common to all, and per kind the fields a column shows: a text column one value field
 * with its string format, a gauge column a value against a target field, a chart column a data
 * field charted for the rows whose source and destination fields match. Each property raises
 * PropertyChanged only when its value changes. GridViewChartColumnDataContext is one point of a
 * chart cell, and GridViewFormatConverter formats a cell by a column's string format.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;

namespace Velrania.Gallery
{
    public abstract class GridViewColumnDefinition : INotifyPropertyChanged
    {
        private string title;
        private string columnType;
        private string aggregationType;
        private bool isVisible;

        public string Title
        {
            get { return title; }
            set { Set(ref title, value, "Title"); }
        }

        public string ColumnType
        {
            get { return columnType; }
            set { Set(ref columnType, value, "ColumnType"); }
        }

        public string AggregationType
        {
            get { return aggregationType; }
            set { Set(ref aggregationType, value, "AggregationType"); }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { Set(ref isVisible, value, "IsVisible"); }
        }

        /// <summary>
        /// The width the column's widest measured text asks for.
        /// </summary>
        public double DesiredWidth { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, string propertyName)
        {
            if (object.Equals(field, value))
                return;
            field = value;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class GridViewTextColumnDefinition : GridViewColumnDefinition
    {
        private string valueColumn;
        private string stringFormat;

        public string ValueColumn
        {
            get { return valueColumn; }
            set { Set(ref valueColumn, value, "ValueColumn"); }
        }

        public string StringFormat
        {
            get { return stringFormat; }
            set { Set(ref stringFormat, value, "StringFormat"); }
        }
    }

    public class GridViewGaugeColumnDefinition : GridViewColumnDefinition
    {
        private string valueColumn;
        private string targetColumn;
        private string valueOrientation;
        private string[] numericColumns;

        public string ValueColumn
        {
            get { return valueColumn; }
            set { Set(ref valueColumn, value, "ValueColumn"); }
        }

        public string TargetColumn
        {
            get { return targetColumn; }
            set { Set(ref targetColumn, value, "TargetColumn"); }
        }

        /// <summary>
        /// "Higher is Good" or "Lower is Good".
        /// </summary>
        public string ValueOrientation
        {
            get { return valueOrientation; }
            set { Set(ref valueOrientation, value, "ValueOrientation"); }
        }

        public string[] NumericColumns
        {
            get { return numericColumns; }
            set { Set(ref numericColumns, value, "NumericColumns"); }
        }
    }

    public class GridViewChartColumnDefinition : GridViewColumnDefinition
    {
        private string dataColumn;
        private string sourceColumn;
        private string destinationColumn;
        private string[] dataColumns;
        private string[] sourceColumns;
        private string[] destinationColumns;

        public string DataColumn
        {
            get { return dataColumn; }
            set { Set(ref dataColumn, value, "DataColumn"); }
        }

        public string SourceColumn
        {
            get { return sourceColumn; }
            set { Set(ref sourceColumn, value, "SourceColumn"); }
        }

        public string DestinationColumn
        {
            get { return destinationColumn; }
            set { Set(ref destinationColumn, value, "DestinationColumn"); }
        }

        public string[] DataColumns
        {
            get { return dataColumns; }
            set { Set(ref dataColumns, value, "DataColumns"); }
        }

        public string[] SourceColumns
        {
            get { return sourceColumns; }
            set { Set(ref sourceColumns, value, "SourceColumns"); }
        }

        public string[] DestinationColumns
        {
            get { return destinationColumns; }
            set { Set(ref destinationColumns, value, "DestinationColumns"); }
        }
    }

    /// <summary>
    /// One point of a chart cell: the row's category, the date and the value.
    /// </summary>
    public class GridViewChartColumnDataContext
    {
        public object Category { get; set; }
        public DateTime X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// The aggregations a numeric grid column offers, by AggregationKind name (the grid parses them
    /// back); the first is the default.
    /// </summary>
    public static class DataGridAggregationTypes
    {
        public static readonly ReadOnlyCollection<string> All = new ReadOnlyCollection<string>(new[]
        {
            AggregationKind.Sum.ToString(), AggregationKind.Avg.ToString(), AggregationKind.Min.ToString(),
            AggregationKind.Max.ToString(), AggregationKind.Count.ToString()
        });
    }

    /// <summary>
    /// Formats a cell by a text column's string format (the parameter): "YYYY/MM/DD" for dates,
    /// "Yes or No" for booleans, otherwise the name of a number format; an empty format leaves
    /// the value's own text.
    /// </summary>
    public class GridViewFormatConverter : IValueConverter
    {
        public string Language { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string format = parameter as string;
            if (value == null)
                return string.Empty;
            if (string.IsNullOrEmpty(format))
                return System.Convert.ToString(value, culture);
            if (value is DateTime)
                return format == "YYYY/MM/DD" ? ((DateTime)value).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : ((DateTime)value).ToString(culture);
            if (value is bool)
                return format == "Yes or No" ? ((bool)value ? "Yes" : "No") : value.ToString();
            NumberFormat numberFormat;
            if (Enum.TryParse(format, out numberFormat) && (value is double || value is decimal || value is int || value is float || value is long))
                return NumberFormatting.FormatNumber(System.Convert.ToDouble(value, CultureInfo.InvariantCulture), numberFormat, Language);
            return System.Convert.ToString(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
