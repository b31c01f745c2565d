/*
 * One way of labelling the nodes of a time unit. FormatString is a composite format applied to
 * each node with the node's start as {0}, its end as {1} and its quarter of the (fiscal) year as
 * {2}, in the node's culture: "{0:MMM yyyy}", "Q{2} {0:yyyy}". ComputeListItems labels a row of
 * nodes; the collection tells its users when schemas are added or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public class TimeFormattingSchema
    {
        public TimeFormattingSchema()
        {
        }

        public TimeFormattingSchema(TimeUnit timeUnit, string formatString)
        {
            TimeUnit = timeUnit;
            FormatString = formatString;
        }

        public TimeUnit TimeUnit { get; set; }

        public string FormatString { get; set; }

        public List<TimeFormattingItem> ComputeListItems(TimeNode[] timeNodes)
        {
            var items = new List<TimeFormattingItem>(timeNodes.Length);
            foreach (var node in timeNodes)
            {
                items.Add(new TimeFormattingItem(node.Start, node.End, Format(node)));
            }
            return items;
        }

        private string Format(TimeNode node)
        {
            var context = node.TimeContext;
            IFormatProvider culture = context != null && context.Culture != null ? context.Culture : CultureInfo.CurrentCulture;
            int fiscalMonths = context != null && context.FiscalOffset != null ? context.FiscalOffset.Months : 0;
            int quarter = ((node.Start.Month - 1 - fiscalMonths) % 12 + 12) % 12 / 3 + 1;
            return string.Format(culture, FormatString ?? "{0}", node.Start, node.End, quarter);
        }
    }

    public class TimeFormattingItem
    {
        public TimeFormattingItem(DateTime start, DateTime end, string formatted)
        {
            Start = start;
            End = end;
            Formatted = formatted;
        }

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }

        public string Formatted { get; private set; }
    }

    public class TimeFormattingSchemaCollection : ObservableCollection<TimeFormattingSchema>
    {
    }
}
