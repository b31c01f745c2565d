/*
 * Stands in for ComponentArt's TimeRange: a mutable span [Start, End) with union, intersection,
 * the periods of a time unit that cover it, and a culture-formatted text form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Data
{
    public class TimeRange
    {
        public TimeRange()
        {
        }

        public TimeRange(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        /// <summary>
        /// A new range spanning both; a null range counts as nothing.
        /// </summary>
        public static TimeRange Union(TimeRange a, TimeRange b)
        {
            if (a == null || b == null)
                return a == null && b == null ? null : Copy(a ?? b);
            return new TimeRange(a.Start < b.Start ? a.Start : b.Start, a.End > b.End ? a.End : b.End);
        }

        /// <summary>
        /// A new range covering the overlap; ranges that do not overlap give an empty range.
        /// </summary>
        public static TimeRange Intersection(TimeRange a, TimeRange b)
        {
            var start = a.Start > b.Start ? a.Start : b.Start;
            var end = a.End < b.End ? a.End : b.End;
            return new TimeRange(start, end < start ? start : end);
        }

        /// <summary>
        /// The whole periods of the unit that overlap this range, in ascending order.
        /// </summary>
        public IEnumerable<TimeRange> GetTimeRanges(TimeUnit timeUnit, TimeContext timeContext)
        {
            if (End <= Start)
                return new TimeRange[0];
            return timeContext.LevelMap[timeUnit].GetNodes(timeContext, Start, End).Select(n => new TimeRange(n.Start, n.End)).ToArray();
        }

        /// <summary>
        /// One calendar month prints as month and year; otherwise the first and the last day,
        /// with the short or the long date pattern of the culture.
        /// </summary>
        public string ToString(bool shortFormat, CultureInfo culture, TimeContext timeContext)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            var format = culture.DateTimeFormat;
            if (timeContext != null)
            {
                var month = timeContext.LevelMap[TimeUnit.Month];
                if (month.Floor(timeContext, Start) == Start && month.Next(timeContext, Start) == End)
                    return Start.ToString(format.YearMonthPattern, culture);
            }
            string pattern = shortFormat ? format.ShortDatePattern : format.LongDatePattern;
            var last = End > Start ? End.AddTicks(-1) : End;
            if (last.Date == Start.Date)
                return Start.ToString(pattern, culture);
            return Start.ToString(pattern, culture) + " - " + last.ToString(pattern, culture);
        }

        public override string ToString()
        {
            return ToString(true, CultureInfo.CurrentCulture, null);
        }

        private static TimeRange Copy(TimeRange range)
        {
            return new TimeRange(range.Start, range.End);
        }
    }
}
