/*
 * Exercises the function parts one by one: each test sets inputs on a Function, runs Evaluate
 * through Run and reads Value. A single function object is often rerun after changing one input to
 * cover several cases. SalesTable supplies four dated sales whose totals drive most expected
 * numbers: East 10 + 20 = 30, West 5 + 7 = 12, and 42 in all. Get reads any row property by name,
 * including rows of generated types such as aggregation results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Functions;
using Xunit;

namespace Velrania.Parts.Tests
{
    public class FunctionTests
    {
        public class Sale
        {
            public DateTime Date { get; set; }
            public string Region { get; set; }
            public double Sales { get; set; }
        }

        /// <summary>
        /// Units is an int, so tests using Order check that whole-number columns are aggregated
        /// like doubles.
        /// </summary>
        public class Order
        {
            public DateTime Date { get; set; }
            public string Region { get; set; }
            public int Units { get; set; }
        }

        public class Point
        {
            public string Series { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
        }

        static readonly DateTime Jan = new DateTime(2012, 1, 1);

        /// <summary>
        /// The rows fall on Jan 5, Jan 20, Feb 3 and Mar 10 2012. Id "Sales" is what filter targets
        /// such as "Sales.Region" match against.
        /// </summary>
        static GenericTable SalesTable()
        {
            return new GenericTableFromIEnumerable(new[]
            {
                new Sale { Date = Jan.AddDays(4), Region = "East", Sales = 10 },
                new Sale { Date = Jan.AddDays(19), Region = "West", Sales = 5 },
                new Sale { Date = Jan.AddMonths(1).AddDays(2), Region = "East", Sales = 20 },
                new Sale { Date = Jan.AddMonths(2).AddDays(9), Region = "West", Sales = 7 },
            }) { Id = "Sales" };
        }

        static object Get(object row, string name)
        {
            return new GenericPropertyInfo(name).GetValue(row);
        }

        /// <summary>
        /// Value is read after Evaluate, so each changed input needs another Run before its result
        /// is seen.
        /// </summary>
        static object Run(Function f)
        {
            f.Evaluate();
            return f.Value;
        }

        /// <summary>
        /// A range from DateTime.MinValue to MaxValue, which the aggregation test treats as open at
        /// both ends.
        /// </summary>
        static TimeRange Range()
        {
            return new TimeRange(DateTime.MinValue, DateTime.MaxValue);
        }

        [Fact]
        public void FilterByStringKeepsSelectedCategories()
        {
            var table = SalesTable();
            // Targets are "table.field". Only the one whose table part equals the input's Id,
            // "Sales", filters this table.
            var f = new TableFilterByString { InputTable = table, FilterTargets = new[] { "Other.Region", "Sales.Region" } };

            // " East " still matches East, so selected strings are trimmed before comparing.
            f.SelectedStrings = new[] { " East " };
            var east = (GenericTable)Run(f);
            f.SelectedStrings = new[] { "West", "East" };
            // The result lists West rows (5, 7) before East rows (10, 20), following the order of
            // the selected strings rather than the table's row order.
            var both = (GenericTable)Run(f);
            f.SelectedStrings = new[] { "North" };
            // No match yields the shared GenericTable.Empty instance.
            var none = Run(f);
            // A selection of only an empty string passes the input table through untouched.
            f.SelectedStrings = new[] { "" };

            Assert.Equal(new[] { 10.0, 20.0 }, east.Cast<Sale>().Select(s => s.Sales));
            Assert.Equal("Sales", east.GetOriginalTableId());
            Assert.Equal(new[] { 5.0, 7.0, 10.0, 20.0 }, both.Cast<Sale>().Select(s => s.Sales));
            Assert.Same(GenericTable.Empty, none);
            Assert.Same(table, Run(f));
            // A filter that targets only other tables leaves this one whole.
            Assert.Same(table, Run(new TableFilterByString { InputTable = table, FilterTargets = new[] { "Other.Region" }, SelectedStrings = new[] { "East" } }));
        }

        [Fact]
        public void FilterByTimeRangeIsHalfOpen()
        {
            // An empty FilterField is replaced by the table's date column, "Date". The end, Feb 3,
            // is exactly the third row's date, and that row is excluded.
            var f = new TableFilterByTimeRange { InputTable = SalesTable(), FilterField = "", TimeRange = new TimeRange(Jan, Jan.AddMonths(1).AddDays(2)) };
            var result = (GenericTable)Run(f);

            Assert.Equal(new[] { 10.0, 5.0 }, result.Cast<Sale>().Select(s => s.Sales));
            Assert.Equal("Date", f.FilterField);
            f.InputTable = GenericTable.Empty;
            Assert.Same(GenericTable.Empty, Run(f));
            // A row dated exactly at the range start is kept, so the start is inclusive.
            f.InputTable = new[] { new Sale { Date = Jan, Sales = 1 } };
            Assert.Single(((GenericTable)Run(f)).Cast<Sale>());
        }

        [Fact]
        public void FilterByValueRangeIsInclusive()
        {
            // Both bounds are inclusive: 7 and 10 stay, while 5 and 20 are dropped, and rows keep
            // table order.
            var f = new TableFilterByValueRange { InputTable = SalesTable(), FilterField = "Sales", Minimum = 7, Maximum = 10 };
            Assert.Equal(new[] { 10.0, 7.0 }, ((GenericTable)Run(f)).Cast<Sale>().Select(s => s.Sales));
            // Filtering on a string field gives an empty table, not null.
            f.FilterField = "Region";
            Assert.Empty((GenericTable)Run(f));
        }

        [Fact]
        public void AggregationByCategoryField()
        {
            // With no AggregationFieldNames set, the numeric columns are filled in, here just
            // "Sales".
            var f = new AggregationByCategoryField { InputTable = SalesTable(), AggregationKind = AggregationKind.Sum, CategoryFieldName = "Region" };
            var byRegion = (GenericTable)Run(f);
            // "*" collapses the whole table into one row object, so Max gives 20 from all four
            // sales.
            f.CategoryFieldName = "*";
            f.AggregationKind = AggregationKind.Max;
            var whole = Run(f);

            Assert.Equal(new[] { "Sales" }, f.AggregationFieldNames);
            Assert.Equal(new[] { "East:30", "West:12" }, byRegion.Cast<object>().Select(r => Get(r, "Region") + ":" + Get(r, "Sales")));
            Assert.Equal(20.0, Get(whole, "Sales"));
            // A null input makes Value null instead of throwing.
            f.InputTable = null;
            Assert.Null(Run(f));
            // Whole-number columns count too.
            var orders = new GenericTableFromIEnumerable(new[] { new Order { Region = "East", Units = 2 }, new Order { Region = "East", Units = 3 } });
            var units = (GenericTable)Run(new AggregationByCategoryField { InputTable = orders, AggregationKind = AggregationKind.Sum, CategoryFieldName = "Region" });
            Assert.Equal("East:5", units.Cast<object>().Select(r => Get(r, "Region") + ":" + Get(r, "Units")).Single());
        }

        [Fact]
        public void AggregationsByTimeUnitGiveOneRowPerPeriod()
        {
            // Monthly sums: January 10 + 5 = 15, February 20 and March 7. Each result row carries
            // its period as a TimeRange.
            var f = new AggregationsByTimeUnit { InputTable = SalesTable(), VariableNames = "Sales", TimeUnit = TimeUnit.Month, TimeRange = Range(), AggregationRule = AggregationKind.Sum };
            var result = (EnumerableItemsByTimeUnit)Run(f);
            var rows = result.Cast<object>().ToList();

            Assert.Equal(TimeUnit.Month, result.TimeUnit);
            Assert.Equal(new[] { Jan, Jan.AddMonths(1), Jan.AddMonths(2) }, rows.Select(r => ((TimeRange)Get(r, "TimeRange")).Start));
            Assert.Equal(new[] { 15.0, 20.0, 7.0 }, rows.Select(r => (double)Get(r, "Sales")));
            // The open range stays open when the table later gains a newer row.
            f.InputTable = new GenericTableFromIEnumerable(SalesTable().Cast<Sale>().Concat(new[] { new Sale { Date = Jan.AddMonths(3), Sales = 1 } }));
            Assert.Equal(new[] { 15.0, 20.0, 7.0, 1.0 }, ((EnumerableItemsByTimeUnit)Run(f)).Cast<object>().Select(r => (double)Get(r, "Sales")));
            // Whole-number columns are read when all numeric columns are taken.
            var orders = new GenericTableFromIEnumerable(new[] { new Order { Date = Jan, Units = 2 }, new Order { Date = Jan.AddDays(1), Units = 3 } });
            // VariableNames is left unset, so all numeric columns are aggregated, including the
            // int Units: 2 + 3 = 5.
            var units = (EnumerableItemsByTimeUnit)Run(new AggregationsByTimeUnit { InputTable = orders, TimeUnit = TimeUnit.Month, TimeRange = Range(), AggregationRule = AggregationKind.Sum });
            Assert.Equal(5.0, Get(units.Cast<object>().Single(), "Units"));
            // Without a unit, the smallest gap between the rows' dates, two weeks, gives weeks.
            f.TimeUnit = TimeUnit.Undefined;
            // Gaps between the rows are 15, 14 and 36 days, and the 14-day minimum is what selects
            // weeks.
            Assert.Equal(TimeUnit.Week, ((EnumerableItemsByTimeUnit)Run(f)).TimeUnit);
        }

        [Fact]
        public void MultipleAggregationsFollowTheCategoryField()
        {
            // Aggregating by time and by Region gives rows per month for each region.
            var f = new MultipleAggregations { InputTable = SalesTable(), AggregateByTime = true, AggregationCategoryField = "Region", VariableNames = new[] { "Sales" }, AggregationRules = new[] { AggregationKind.Sum }, TimeUnit = TimeUnit.Month, TimeRange = Range() };
            var byRegion = (GenericTable)Run(f);
            // Clearing the category field leaves plain monthly sums: 15, 20 and 7.
            f.AggregationCategoryField = null;
            var byMonth = (GenericTable)Run(f);
            f.TimeUnit = TimeUnit.NotSpecified;
            // NotSpecified gives weekly buckets, and each sale falls in its own week. Only
            // positive sums are compared, so any empty week rows do not affect the check.
            var byWeek = (GenericTable)Run(f);

            Assert.Equal(new[] { "East", "West" }, byRegion.Cast<object>().Select(r => (string)Get(r, "Region")).Distinct());
            Assert.Equal(new[] { 15.0, 20.0, 7.0 }, byMonth.Cast<object>().Select(r => (double)Get(r, "Sales")));
            Assert.Equal(new[] { 10.0, 5.0, 20.0, 7.0 }, byWeek.Cast<object>().Select(r => (double)Get(r, "Sales")).Where(v => v > 0));
        }

        [Fact]
        public void TimeVariableValuesByTimeUnitAndInRange()
        {
            var context = new TimeContext();
            // The variable takes its Id from the value field.
            var variable = (TimeDependentVariable)Run(new TimeVariableFromTable { InputTable = SalesTable(), ValueField = "Sales", TimeContext = context });
            // All four sales fall in Q1 2012, giving one row of 42 that ends on Apr 1, the first
            // instant after the quarter.
            var byQuarter = (TimeDependentDistributionRange)Run(new ValuesByTimeUnit { TimeVariable = variable, TimeUnit = TimeUnit.Quarter, TimeRange = Range(), TimeContext = context });
            // From Feb 1 on, only the Feb 3 and Mar 10 sales count: 20 + 7 = 27.
            var inRange = Run(new ValueInTimeRange { TimeVariable = variable, TimeRange = new TimeRange(Jan.AddMonths(1), DateTime.MaxValue), TimeContext = context });
            // A range that starts after the last sale yields null.
            var empty = Run(new ValueInTimeRange { TimeVariable = variable, TimeRange = new TimeRange(Jan.AddYears(1), DateTime.MaxValue), TimeContext = context });

            Assert.Equal("Sales", variable.Id);
            Assert.Equal(42.0, Get(byQuarter.Cast<object>().Single(), "Value"));
            Assert.Equal(Jan.AddMonths(3), ((TimeRange)Get(byQuarter.Cast<object>().Single(), "TimeRange")).End);
            Assert.Equal(27.0, inRange);
            Assert.Null(empty);
            // An empty table gives the shared TimeDependentVariable.Empty.
            Assert.Same(TimeDependentVariable.Empty, Run(new TimeVariableFromTable { InputTable = GenericTable.Empty, ValueField = "Sales" }));
        }

        [Fact]
        public void SeveralVariablesInOneRange()
        {
            // One variable per distinct Region value. The array order is not relied on, so the ids
            // are sorted before comparing.
            var variables = (TimeDependentVariable[])Run(new MultipleDynamicTimeVariableFromTable { InputTable = SalesTable(), SeriesField = "Region", ValueField = "Sales", TimeContext = new TimeContext() });
            var f = new MultipleValuesInTimeRange { TimeVariables = variables, TimeRange = Range() };
            Run(f);

            Assert.Equal(new[] { "East", "West" }, variables.Select(v => v.Id).OrderBy(i => i));
            // Open ends default to where every variable has data: Jan 20 to Feb 3 inclusive.
            Assert.Equal(new[] { "East:20", "West:5" }, f.XValueTable.Cast<object>().Select(r => Get(r, "X") + ":" + Get(r, "Value")).OrderBy(s => s));
            // FieldValue sums the two per-series values from the shared range: 20 + 5 = 25.
            Assert.Equal(25.0, Run(new FieldValue { InputData = f.Value }));
        }

        [Fact]
        public void SummaryByRowsAndByColumns()
        {
            // AggregationKind.None groups rows by Region without reducing them, which is the shape
            // SummaryByRows reads.
            var grouped = Run(new AggregationByCategoryField { InputTable = SalesTable(), AggregationKind = AggregationKind.None, CategoryFieldName = "Region", AggregationFieldNames = new[] { "Sales" } });
            // Averages per group: East (10 + 20) / 2 = 15, West (5 + 7) / 2 = 6.
            var byRows = (GenericTable)Run(new SummaryByRows { InputData = grouped, AggregationKind = AggregationKind.Avg });
            var total = Run(new AggregationByCategoryField { InputTable = SalesTable(), AggregationKind = AggregationKind.Sum, CategoryFieldName = "*", AggregationFieldNames = new[] { "Sales" } });
            // The whole-table sum row gives one summary item per named numeric column: Sales 42.
            var byColumns = (GenericTable)Run(new SummaryByColumns { InputData = total, AggregationKind = AggregationKind.Sum, NumericFieldNames = new[] { "Sales" } });

            Assert.Equal(new[] { "East:15", "West:6" }, byRows.Cast<SummaryChartDataItem>().Select(i => i.X + ":" + i.Value));
            Assert.Equal("Sales:42", byColumns.Cast<SummaryChartDataItem>().Select(i => i.X + ":" + i.Value).Single());
            // A grouping reduced by Sum is a table, which SummaryByRows does not take.
            var summed = Run(new AggregationByCategoryField { InputTable = SalesTable(), AggregationKind = AggregationKind.Sum, CategoryFieldName = "Region", AggregationFieldNames = new[] { "Sales" } });
            Assert.Null(Run(new SummaryByRows { InputData = summed }));
        }

        [Fact]
        public void DynamicSeriesPivotPutsSeriesSideBySide()
        {
            // Series B has no point at X = 2, which tests how a missing cell comes out.
            var table = new GenericTableFromIEnumerable(new[] { new Point { Series = "A", X = 1, Y = 10 }, new Point { Series = "B", X = 1, Y = 20 }, new Point { Series = "A", X = 2, Y = 30 } });
            var result = (GenericTable)Run(new DynamicSeriesTableConverter { InputTable = table, SeriesNameField = "Series", ValueField = "Y", XField = "X" });

            // Columns are X and then one per series, in order of first appearance.
            Assert.Equal(new[] { "X", "A", "B" }, result.Columns.Select(c => c.Name));
            Assert.Equal(typeof(double), result.Columns[0].ValueType);
            // B's missing value at X = 2 concatenates as nothing, so that cell is empty.
            Assert.Equal(new[] { "1:10:20", "2:30:" }, result.Cast<object>().Select(r => Get(r, "X") + ":" + Get(r, "A") + ":" + Get(r, "B")));
            // Without an XField, the converter produces null.
            Assert.Null(Run(new DynamicSeriesTableConverter { InputTable = table, SeriesNameField = "Series", ValueField = "Y" }));
        }

        [Fact]
        public void TimeRangeAndTimeUnitFromTable()
        {
            var table = SalesTable();
            // The table's own unit is set so that TimeUnitFromTable has something to fall back to.
            table.InputDataTimeUnit = TimeUnit.Day;
            var range = (TimeRange)Run(new TimeRangeFromTable { InputTable = table });

            // The range starts at the first date, Jan 5, and ends one tick after the last, Mar 10,
            // so it covers the last row as an exclusive end.
            Assert.Equal(new[] { Jan.AddDays(4), Jan.AddMonths(2).AddDays(9).AddTicks(1) }, new[] { range.Start, range.End });
            // A Default global unit defers to the table's Day, while an explicit Month overrides
            // it.
            Assert.Equal(TimeUnit.Day, Run(new TimeUnitFromTable { InputTable = table, GlobalTimeUnit = TimeUnit.Default }));
            Assert.Equal(TimeUnit.Month, Run(new TimeUnitFromTable { InputTable = table, GlobalTimeUnit = TimeUnit.Month }));
            Assert.Equal("Date", Run(new DateColumnName { InputTable = table }));
        }
    }
}
