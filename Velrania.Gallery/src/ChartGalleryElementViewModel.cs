/*
 * Adds chart-specific bindable state to a gallery element view model: number formatting, delta
 * strip format settings, value direction, the main and delta strip data sources, and a total.
 * Every setter compares the new value with Object.Equals. It raises OnPropertyChanged with the
 * property's name only when the value differs, so assigning an equal value sends no notification.
 */
using System;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;

namespace Velrania.Gallery
{
    using ComponentArt.Win.DataVisualization.Charting;

    public class ChartGalleryElementViewModel : GalleryElementViewModel
    {
        NumberFormat numberFormat;
        FormatType deltastripFormatType;
        string deltastripFormatString;
        ValueOrientation valueDirection;
        object chartDataSource;
        object deltaStripChartDataSource;
        double total;

        public NumberFormat NumberFormat
        {
            get
            {
                return numberFormat;
            }

            set
            {
                if (!Object.Equals(numberFormat, value))
                {
                    numberFormat = value;
                    OnPropertyChanged("NumberFormat");
                }
            }
        }

        /// <summary>
        /// The strings passed to OnPropertyChanged must match the property names exactly, since
        /// bindings look them up by name.
        /// </summary>
        public FormatType DeltastripFormatType
        {
            get
            {
                return deltastripFormatType;
            }

            set
            {
                if (!Object.Equals(deltastripFormatType, value))
                {
                    deltastripFormatType = value;
                    OnPropertyChanged("DeltastripFormatType");
                }
            }
        }

        public string DeltastripFormatString
        {
            get
            {
                return deltastripFormatString;
            }
            set
            {
                if (!Object.Equals(deltastripFormatString, value))
                {
                    deltastripFormatString = value;
                    OnPropertyChanged("DeltastripFormatString");
                }
            }
        }

        public ValueOrientation ValueDirection
        {
            get
            {
                return valueDirection;
            }

            set
            {
                if (!Object.Equals(valueDirection, value))
                {
                    valueDirection = value;
                    OnPropertyChanged("ValueDirection");
                }
            }
        }

        /// <summary>
        /// For a collection type that does not override Equals, the comparison is by reference.
        /// Changing the assigned collection in place therefore raises no notification; assign a new
        /// instance to notify.
        /// </summary>
        public object ChartDataSource
        {
            get
            {
                return chartDataSource;
            }

            set
            {
                if (!Object.Equals(chartDataSource, value))
                {
                    chartDataSource = value;
                    OnPropertyChanged("ChartDataSource");
                }
            }
        }

        public object DeltaStripChartDataSource
        {
            get
            {
                return deltaStripChartDataSource;
            }

            set
            {
                if (!Object.Equals(deltaStripChartDataSource, value))
                {
                    deltaStripChartDataSource = value;
                    OnPropertyChanged("DeltaStripChartDataSource");
                }
            }
        }

        /// <summary>
        /// Boxed doubles compare by value, so setting the same total again sends nothing.
        /// Object.Equals also treats NaN as equal to NaN, so a repeated NaN is silent too.
        /// </summary>
        public double Total
        {
            get
            {
                return total;
            }

            set
            {
                if (!Object.Equals(total, value))
                {
                    total = value;
                    OnPropertyChanged("Total");
                }
            }
        }
    }
}
