/*
 * Rewrites each pie chart legend item's description as its label followed by either the slice's
 * percentage or its value formatted with NumberFormat and Language. The rewrite runs when
 * LegendItems is assigned or a formatter template is set. ShowPercent and Language are read only
 * at those times, so they must be set before those calls to take effect. A LegendItems
 * notification is raised only when at least one description actually changed.
 */
using System;
using System.Windows;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Gallery.UserControls;

namespace Velrania.Gallery
{
    public class PieChartViewModel : ChartGalleryElementViewModel
    {
        NumberFormat numberFormatForTotal;
        FormattedNumber formattedNumber;
        LegendItemCollection legendItems;

        public NumberFormat NumberFormatForTotal
        {
            get
            {
                return numberFormatForTotal;
            }

            set
            {
                if (!Object.Equals(numberFormatForTotal, value))
                {
                    numberFormatForTotal = value;
                    OnPropertyChanged("NumberFormatForTotal");
                }
            }
        }
        public String Language { get; set; }

        internal void SetFormatterTemplate(DataTemplate formatterTemplate)
        {
            // A null template clears the formatter. Otherwise the template's loaded root is kept
            // only if it is a FormattedNumber, and null is stored in its place if it is not.
            if (formatterTemplate == null)
                formattedNumber = null;
            else
                formattedNumber = formatterTemplate.LoadContent() as FormattedNumber;
            FormatLegendItemsDescriptionAndNotifyChange();
        }

        internal bool ShowPercent { get; set; }

        public LegendItemCollection LegendItems
        {
            get
            {
                return legendItems;
            }

            set
            {
                if (!Object.Equals(legendItems, value))
                {
                    legendItems = value;
                    FormatLegendItemsDescriptionAndNotifyChange();
                }
            }
        }

        void FormatLegendItemsDescriptionAndNotifyChange()
        {
            if (legendItems == null)
                return;
            bool notify = false;
            foreach (LegendItem li in legendItems)
            {
                // Items whose data is not a DefaultLegendItemDataContext are skipped.
                DefaultLegendItemDataContext ctx = li.Data as DefaultLegendItemDataContext;
                if (ctx != null)
                {
                    var label = ctx.DataPoint.ActualLabel;
                    if (ShowPercent)
                    {
                        double percent = (ctx.DataPoint.InputData as PieChart.PieChartDataItem).Percent;
                        string percentString;
                        // Precision grows as the share shrinks: 0.256 shows as 26%, 0.034 as 3.4%
                        // and 0.0042 as 0.42%.
                        if (percent >= 0.1)
                        {
                            percentString = percent.ToString("p0");
                        }
                        else if (percent >= 0.01)
                        {
                            percentString = percent.ToString("p1");
                        }
                        else
                        {
                            percentString = percent.ToString("p2");
                        }
                        // Some cultures put a space before the percent sign; removing it gives 26%
                        // rather than 26 %.
                        label += " " + percentString.Replace(" %", "%");
                    }
                    else
                    {
                        double value = (ctx.DataPoint.InputData as PieChart.PieChartDataItem).Value;
                        label += " " + NumberFormatting.FormatNumber(value, NumberFormat, Language);
                    }
                    // Compared with the current description so that unchanged items are neither
                    // reassigned nor counted toward the notification.
                    if (label != ctx.CustomDescription)
                    {
                        ctx.CustomDescription = label;
                        notify = true;
                    }
                }
            }
            if (notify)
                OnPropertyChanged("LegendItems");
        }
    }
}
