/*
 * Declares the time navigator's enums and its view model. TimeRangeVisualization chooses how the
 * header range is drawn. DefaultTimeRangePreset lists single presets whose numbers are copied from
 * the TimeRangePreset flags in this namespace, so a cast between the two keeps the value; for
 * example, YearToDate is 8 (1 << 3) in both. SimpleTimeNavigatorViewModel holds the number format,
 * value orientation and range stops, and each setter raises a notification only when the new value
 * differs under object.Equals.
 */
using System;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.TimeNavigator;
using System.Windows.Markup;
using System.Windows;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Charting;
using System.Linq;
using Velrania.Data;
using Velrania.Parts;
using Parts;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;

namespace Velrania.Gallery
{
    /// <summary>
    /// Header range visualization
    /// </summary>
    public enum TimeRangeVisualization
    {
        /// <summary>
        /// Bar visualization
        /// </summary>
        Bar,

        /// <summary>
        /// Line visualization
        /// </summary>
        Line,

        /// <summary>
        /// Area visualization
        /// </summary>
        Area,

        /// <summary>
        /// Step area visualization
        /// </summary>
        StepArea,
    }

    /// <summary>
    /// Default time range preset
    /// </summary>
    public enum DefaultTimeRangePreset
    {
        /// <summary>No selection</summary>
        None = TimeRangePreset.None,

        /// <summary>
        /// The entire data set
        /// </summary>
        All = TimeRangePreset.All,

        /// <summary>
        /// Last year selection
        /// </summary>
        LastYear = TimeRangePreset.LastYear,

        /// <summary>
        /// Current year selection
        /// </summary>
        ThisYear = TimeRangePreset.ThisYear,

        /// <summary>
        /// From ... to the this very minute
        /// </summary>
        YearToDate = TimeRangePreset.YearToDate,

        /// <summary>
        /// Last 6 months
        /// </summary>
        Last6Months = TimeRangePreset.Last6Months,

        /// <summary>
        /// Last 3 months
        /// </summary>
        Last3Months = TimeRangePreset.Last3Months,

        /// <summary>
        /// Last quarter
        /// </summary>
        LastQuarter = TimeRangePreset.LastQuarter,

        /// <summary>
        /// This quarter
        /// </summary>
        ThisQuarter = TimeRangePreset.ThisQuarter,

        /// <summary>
        /// Quarter to date
        /// </summary>
        QuarterToDate = TimeRangePreset.QuarterToDate,

        /// <summary>
        /// Last 30 days
        /// </summary>
        Last30Days = TimeRangePreset.Last30Days,

        /// <summary>
        /// Last month
        /// </summary>
        LastMonth = TimeRangePreset.LastMonth,

        /// <summary>
        /// This month
        /// </summary>
        ThisMonth = TimeRangePreset.ThisMonth,

        /// <summary>
        /// This month to date
        /// </summary>
        MonthToDate = TimeRangePreset.MonthToDate,

        /// <summary>
        /// Last 7 days
        /// </summary>
        Last7Days = TimeRangePreset.Last7Days,

        /// <summary>
        /// Last week
        /// </summary>
        LastWeek = TimeRangePreset.LastWeek,

        /// <summary>
        /// This week
        /// </summary>
        ThisWeek = TimeRangePreset.ThisWeek,

        /// <summary>
        /// This week to date
        /// </summary>
        WeekToDate = TimeRangePreset.WeekToDate,

        /// <summary>
        /// Yesterday
        /// </summary>
        Yesterday = TimeRangePreset.Yesterday,
        
        /// <summary>
        /// Today
        /// </summary>
        Today = TimeRangePreset.Today,
    }

    /// <summary>
    /// Simple time navigator view model
    /// </summary>
    public class SimpleTimeNavigatorViewModel : GalleryElementBaseViewModel
    {
        /// <summary>
        /// Holds the format used for numbers on the navigator's visualization, as given, until
        /// replaced.
        /// </summary>
        NumberFormat numberFormat;

        /// <summary>
        /// How to <see cref="ComponentArt.Win.DataVisualization.Utils.NumberFormat"/> the numbers on the visualization
        /// </summary>
        public NumberFormat NumberFormat
        {
            get { return numberFormat; }

            set
            {
                // Setting a value that object.Equals considers equal to the current one raises
                // nothing.
                if (!object.Equals(numberFormat, value))
                {
                    numberFormat = value;
                    OnPropertyChanged("NumberFormat");
                }
            }
        }

        /// <summary>
        /// Kept separately from RangeStops.ValueOrientation. Setting it here stores and announces
        /// only this property and leaves the range stops' own orientation as it was.
        /// </summary>
        ValueOrientation valueOrientation;

        /// <summary>
        /// Orientation of the values.
        /// For example, in a simple setup, <see cref="Value"/> can be sales this year and <see cref="Target"/> sales last year.<para />
        /// In such a case, the <see cref="DeltaDataItem.ValueOrientation"/> should be set to <see cref="ComponentArt.Win.DataVisualization.Common.ValueOrientation.Standard"/>,<para />
        /// as higher <see cref="Value"/> is desired
        /// </summary>
        public ValueOrientation ValueOrientation
        {
            get { return valueOrientation; }

            set
            {
                // Enum values are boxed and compared by value, so reassigning the current
                // orientation is silent.
                if (!object.Equals(valueOrientation, value))
                {
                    valueOrientation = value;
                    OnPropertyChanged("ValueOrientation");
                }
            }
        }


        /// <summary>
        /// Holds a reference to a RangeStops object, which raises its own PropertyChanged for each
        /// stop.
        /// </summary>
        RangeStops rangeStops;

        /// <summary>
        /// Instance of range stops object
        /// </summary>
        public RangeStops RangeStops
        {
            get { return rangeStops; }
            set
            {
                // RangeStops declares no Equals override, so this compares references. Only
                // assigning a different instance raises RangeStops here; edits to the current
                // instance's stops are reported through that instance's own PropertyChanged.
                if (!object.Equals(rangeStops, value))
                {
                    rangeStops = value;
                    OnPropertyChanged("RangeStops");
                }
            }
        }
    }
}
