/*
 * Stands in for ComponentArt's calendar model: TimeContext (culture and its calendar, fiscal
 * offset, first day of week, effective date, each change reported, the time units a navigator
 * offers, and one TimeLevel per time unit), TimeLevel (cuts a span into the periods of
 * its unit), TimeNode (one such period, [Start, End), with its siblings and the periods of the next
 * finer unit under a root node that bounds them) and FiscalOffset. Years, quarters and months
 * share one grid that the fiscal offset shifts by whole months and days; weeks start on
 * FirstDayOfWeek.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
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

    public class TimeContext : INotifyPropertyChanged
    {
        private CultureInfo culture;
        private FiscalOffset fiscalOffset;
        private DayOfWeek firstDayOfWeek;
        private DateTime? effectiveDate;

        /// <summary>
        /// The time units a navigator offers, and whether the user chose them.
        /// </summary>
        public TimeUnit Levels { get; set; }

        public bool LevelsAreSetByUser { get; set; }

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

        public event PropertyChangedEventHandler PropertyChanged;

        public CultureInfo Culture
        {
            get { return culture; }
            set { culture = value; OnPropertyChanged("Culture"); }
        }

        public FiscalOffset FiscalOffset
        {
            get { return fiscalOffset; }
            set { fiscalOffset = value; OnPropertyChanged("FiscalOffset"); }
        }

        public DayOfWeek FirstDayOfWeek
        {
            get { return firstDayOfWeek; }
            set { firstDayOfWeek = value; OnPropertyChanged("FirstDayOfWeek"); }
        }

        public DateTime? EffectiveDate
        {
            get { return effectiveDate; }
            set { effectiveDate = value; OnPropertyChanged("EffectiveDate"); }
        }

        public Dictionary<TimeUnit, TimeLevel> LevelMap { get; private set; }

        /// <summary>
        /// The culture's calendar, which bounds the dates the context can name.
        /// </summary>
        public Calendar Calendar
        {
            get { return (Culture ?? CultureInfo.InvariantCulture).Calendar; }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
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

        public TimeSpan Length
        {
            get { return End - Start; }
        }

        /// <summary>
        /// The node of unit Undefined that bounds this node's siblings; null for nodes made
        /// outside a hierarchy, whose siblings are unbounded. A node of unit Undefined is its own
        /// root.
        /// </summary>
        private TimeNode root;

        private TimeNode Root
        {
            get { return root ?? (TimeUnit == TimeUnit.Undefined ? this : null); }
        }

        /// <summary>
        /// The node spanning [start, end) that a hierarchy of periods hangs from.
        /// </summary>
        public static TimeNode CreateRootNode(TimeContext timeContext, DateTime start, DateTime end)
        {
            return new TimeNode(timeContext, TimeUnit.Undefined, start, end);
        }

        /// <summary>
        /// The periods of the unit that overlap [start, end), at least one; for unit Undefined,
        /// the root.
        /// </summary>
        public TimeNode[] GetNodes(TimeUnit timeUnit, DateTime start, DateTime end)
        {
            if (timeUnit == TimeUnit.Undefined)
                return new[] { Root ?? this };
            var nodes = TimeContext.LevelMap[timeUnit].GetNodes(TimeContext, start, end);
            foreach (var node in nodes)
                node.root = Root;
            return nodes;
        }

        /// <summary>
        /// The periods of the next finer unit (year, quarter, month, day, hour) that overlap this
        /// node; null below hours.
        /// </summary>
        public TimeNode[] GetChildNodes()
        {
            TimeUnit childUnit = ChildUnit(TimeUnit);
            if (childUnit == TimeUnit.Undefined)
                return null;
            return GetNodes(childUnit, Start, End);
        }

        /// <summary>
        /// The child nodes that overlap [start, end); null when there are none.
        /// </summary>
        public TimeNode[] GetChildNodes(DateTime start, DateTime end)
        {
            var children = GetChildNodes();
            if (children == null)
                return null;
            children = children.Where(n => n.End > start && n.Start < end).ToArray();
            return children.Length == 0 ? null : children;
        }

        public TimeNode GetFirstChildNode()
        {
            var children = GetChildNodes();
            return children == null ? null : children[0];
        }

        /// <summary>
        /// The next period of the same unit, or null when it starts at or after the root's end.
        /// </summary>
        public TimeNode GetNextSibling()
        {
            if (TimeUnit == TimeUnit.Undefined)
                return null;
            var level = TimeContext.LevelMap[TimeUnit];
            DateTime start = End;
            var root = Root;
            if (root != null && start >= root.End)
                return null;
            return new TimeNode(TimeContext, TimeUnit, start, level.Next(TimeContext, start)) { root = root };
        }

        /// <summary>
        /// The previous period of the same unit, or null when it ends at or before the root's start.
        /// </summary>
        public TimeNode GetPreviousSibling()
        {
            if (TimeUnit == TimeUnit.Undefined)
                return null;
            var level = TimeContext.LevelMap[TimeUnit];
            DateTime end = Start;
            var root = Root;
            if (root != null && end <= root.Start)
                return null;
            return new TimeNode(TimeContext, TimeUnit, level.Floor(TimeContext, end.AddTicks(-1)), end) { root = root };
        }

        private static TimeUnit ChildUnit(TimeUnit timeUnit)
        {
            switch (timeUnit)
            {
                case TimeUnit.Undefined:
                    return TimeUnit.Year;
                case TimeUnit.Year:
                    return TimeUnit.Quarter;
                case TimeUnit.Quarter:
                    return TimeUnit.Month;
                case TimeUnit.Month:
                case TimeUnit.Week:
                    return TimeUnit.Day;
                case TimeUnit.Day:
                    return TimeUnit.Hour;
            }
            return TimeUnit.Undefined;
        }
    }
}
