/*
 * Stands in for ComponentArt's calendar model: TimeContext (culture, fiscal offset, first day of
 * week, effective date and one TimeLevel per time unit), TimeLevel (cuts a span into the periods of
 * its unit), TimeNode (one such period, [Start, End)) and FiscalOffset. Years, quarters and months
 * share one grid that the fiscal offset shifts by whole months and days; weeks start on
 * FirstDayOfWeek.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ComponentArt.Win.DataVisualization.Common
{
    public class FiscalOffset
    {
        public FiscalOffset(int months, int days)
        {
            Months = months;
            Days = days;
        }

        public int Months { get; private set; }
        public int Days { get; private set; }
    }

    public class TimeContext
    {
        public TimeContext()
        {
            Culture = CultureInfo.CurrentCulture;
            FirstDayOfWeek = Culture.DateTimeFormat.FirstDayOfWeek;
            FiscalOffset = new FiscalOffset(0, 0);
            LevelMap = new Dictionary<TimeUnit, TimeLevel>();
            foreach (var unit in new[] { TimeUnit.Year, TimeUnit.Quarter, TimeUnit.Month, TimeUnit.Week, TimeUnit.Day, TimeUnit.Hour })
            {
                LevelMap[unit] = new TimeLevel(unit);
            }
        }

        public CultureInfo Culture { get; set; }
        public FiscalOffset FiscalOffset { get; set; }
        public DayOfWeek FirstDayOfWeek { get; set; }
        public DateTime? EffectiveDate { get; set; }
        public Dictionary<TimeUnit, TimeLevel> LevelMap { get; private set; }
    }

    public class TimeLevel
    {
        internal TimeLevel(TimeUnit timeUnit)
        {
            TimeUnit = timeUnit;
        }

        public TimeUnit TimeUnit { get; private set; }

        /// <summary>
        /// The periods that overlap [start, end), from the one holding start; at least one.
        /// </summary>
        public TimeNode[] GetNodes(TimeContext timeContext, DateTime start, DateTime end)
        {
            var nodes = new List<TimeNode>();
            DateTime s = Floor(timeContext, start);
            do
            {
                DateTime e = Next(timeContext, s);
                nodes.Add(new TimeNode(timeContext, TimeUnit, s, e));
                s = e;
            }
            while (s < end);
            return nodes.ToArray();
        }

        /// <summary>
        /// Start of the period holding t.
        /// </summary>
        internal DateTime Floor(TimeContext timeContext, DateTime t)
        {
            switch (TimeUnit)
            {
                case TimeUnit.Hour:
                    return t.Date.AddHours(t.Hour);
                case TimeUnit.Day:
                    return t.Date;
                case TimeUnit.Week:
                    return t.Date.AddDays(-(((int)t.DayOfWeek - (int)timeContext.FirstDayOfWeek + 7) % 7));
                default:
                    return MonthStart(timeContext, MonthIndex(timeContext, t));
            }
        }

        internal DateTime Next(TimeContext timeContext, DateTime periodStart)
        {
            switch (TimeUnit)
            {
                case TimeUnit.Hour:
                    return periodStart.AddHours(1);
                case TimeUnit.Day:
                    return periodStart.AddDays(1);
                case TimeUnit.Week:
                    return periodStart.AddDays(7);
                default:
                    return MonthStart(timeContext, MonthIndex(timeContext, periodStart) + MonthsPerPeriod);
            }
        }

        private int MonthsPerPeriod
        {
            get
            {
                switch (TimeUnit)
                {
                    case TimeUnit.Year:
                        return 12;
                    case TimeUnit.Quarter:
                        return 3;
                    case TimeUnit.Month:
                        return 1;
                }
                throw new InvalidOperationException("Time unit '" + TimeUnit + "' has no periods.");
            }
        }

        /// <summary>
        /// Months since January of year 1 of the period holding t; periods start at the fiscal
        /// month offset, on day 1 plus the fiscal day offset.
        /// </summary>
        private int MonthIndex(TimeContext timeContext, DateTime t)
        {
            int n = MonthsPerPeriod;
            int m = (t.Year - 1) * 12 + t.Month - 1;
            m -= ((m - timeContext.FiscalOffset.Months) % n + n) % n;
            while (m >= n && MonthStart(timeContext, m) > t)
                m -= n;
            while (MonthStart(timeContext, m + n) <= t)
                m += n;
            return m;
        }

        private static DateTime MonthStart(TimeContext timeContext, int monthIndex)
        {
            return new DateTime(1 + monthIndex / 12, 1 + monthIndex % 12, 1).AddDays(timeContext.FiscalOffset.Days);
        }
    }

    public class TimeNode
    {
        public TimeNode(TimeContext timeContext, TimeUnit timeUnit, DateTime start, DateTime end)
        {
            TimeContext = timeContext;
            TimeUnit = timeUnit;
            Start = start;
            End = end;
        }

        public TimeContext TimeContext { get; private set; }
        public TimeUnit TimeUnit { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
    }
}
