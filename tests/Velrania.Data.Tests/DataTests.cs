/*
 * Exercises the data layer through its public types: CSV text read into a typed generic table and
 * written back, worksheet ids cleaned against sibling tables, and XML round trips for simulated,
 * Excel and parameterised source tables. It also covers how a refresh finds a sheet in a context,
 * and the built-in simulated main table and its reduction. ReadCsv and Root build fresh inputs on
 * every call, so no test sees another's changes. Serialized tables are appended under Root's
 * element, and deserialization reads them back from root.FirstChild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Data.CSV;
using Xunit;

namespace Velrania.Data.Tests
{
    public class DataTests
    {
        /// <summary>
        /// The header has four names: one holds parentheses, and a trailing comma leaves the last
        /// one blank. The second data row pads " West " and "7 " with spaces to exercise trimming.
        /// The text ends in a newline, and the tests expect exactly two rows from it.
        /// </summary>
        const string Csv = "Date,Region,Price (USD),\n2012-01-01,East,10.5,a\n2012-02-01, West ,7 ,b\n";

        /// <summary>
        /// A new table on every call, so the row that TableBecomesCsvText nulls out stays private
        /// to that test.
        /// </summary>
        static CsvToGenericTable ReadCsv()
        {
            var table = new CsvToGenericTable();
            table.Read(Csv);
            return table;
        }

        /// <summary>
        /// The document element is the container that Serialize appends each table element to.
        /// </summary>
        static XmlElement Root()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Tables"));
            return doc.DocumentElement;
        }

        [Fact]
        public void CsvTextBecomesTypedTableWithCleanedHeader()
        {
            var table = ReadCsv();
            // The rows are materialized once, so rows[0] and rows[1] stay the same objects for
            // every column read below.
            var rows = table.Cast<object>().ToList();

            // "Price (USD)" comes back with the parentheses gone and two spaces where " (" stood.
            // The blank fourth header keeps an empty name.
            Assert.Equal(new[] { "Date", "Region", "Price  USD", "" }, table.Columns.Select(c => c.Name));
            // Column types are inferred from the values: ISO dates give DateTime, "10.5" and "7 "
            // give double, and the blank-header column stays string.
            Assert.Equal(new[] { typeof(DateTime), typeof(string), typeof(double), typeof(string) }, table.Columns.Select(c => c.ValueType));
            // The single DateTime column becomes the table's DateTimeColumn, and only the double
            // column counts as numeric.
            Assert.Same(table.Columns[0], table.DateTimeColumn);
            Assert.Equal("Price  USD", table.NumericColumns.Single().Name);
            Assert.Equal(2, rows.Count);
            Assert.Equal(new DateTime(2012, 2, 1), table.Columns[0].GetValue(rows[1]));
            // Trailing blanks are trimmed before typing, leading ones are kept.
            Assert.Equal(" West", table.Columns[1].GetValue(rows[1]));
            Assert.Equal(7.0, (double)table.Columns[2].GetValue(rows[1]));
            // A blank header is stored under "Property3" but still read through its column.
            Assert.Equal("b", table.Columns[3].GetValue(rows[1]));
            // Row 0's blank-header value is reached directly through the stored property name,
            // independent of the column object.
            Assert.Equal("a", new GenericPropertyInfo("Property3").GetValue(rows[0]));
        }

        [Fact]
        public void TableBecomesCsvText()
        {
            // The expected text uses CRLF line ends and round-trip date format, writes 7.0 as "7",
            // and quotes the field with a leading space.
            var csv = new GenericTableToCsv().Convert(ReadCsv());

            Assert.Equal("Date,Region,Price  USD,\r\n2012-01-01T00:00:00.0000000,East,10.5,a\r\n2012-02-01T00:00:00.0000000,\" West\",7,b\r\n", csv);
            // A null table converts to an empty string rather than throwing.
            Assert.Equal(string.Empty, new GenericTableToCsv().Convert(null));
            // A null in a string column is written as an empty field.
            var table = ReadCsv();
            // The Region value of the first row is cleared through the column's own PropertyInfo,
            // which is how a null reaches the writer.
            table.Columns[1].PropertyInfo.SetValue(table.Cast<object>().First(), null);
            Assert.StartsWith("Date,Region,Price  USD,\r\n2012-01-01T00:00:00.0000000,,10.5,a\r\n", new GenericTableToCsv().Convert(table));
        }

        /// <summary>
        /// Traces: "Sa les" loses its space, becomes "Sales", clashes with "Sales" and then
        /// "Sales2", so suffixes stack to "Sales23". "/" becomes "_" while "[", "]" and "." are
        /// dropped. Ids are cut to 31 characters. A cut that clashes with a sibling keeps 31
        /// characters by dropping one more to fit the "2". A null id gives "1".
        /// </summary>
        [Theory]
        [InlineData("Sa les", "Sales23")]
        [InlineData("a/b[c].d", "a_bcd")]
        [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", "ABCDEFGHIJKLMNOPQRSTUVWXYZ01234")]
        [InlineData("Long_name_that_clashes_with_one_more", "Long_name_that_clashes_with_on2")]
        [InlineData(null, "1")]
        public void WorksheetIdIsCleanedUniqueAndShort(string id, string expected)
        {
            var table = new GenericTableFromIEnumerable { Id = id };
            // The three sibling ids are each built to collide with one of the cases above.
            var others = new[] { "Sales", "Sales2", "Long_name_that_clashes_with_one" }.Select(o => new GenericTableFromIEnumerable { Id = o });

            // The table being named is part of the list it is checked against, so the method must
            // not count the table as clashing with itself.
            Assert.Equal(expected, Excel.CleanWorksheetId(others.Concat(new[] { table }).ToList(), table));
        }

        [Fact]
        public void SimulatedTableRoundTripsThroughXml()
        {
            // A monthly simulated table over 2012. Its Numeric column runs from 10 to 20 with a
            // variation of 2.
            var table = new SimulatedGenericTable { Id = "Sim", StartTime = "2012-01-01", EndTime = "2012-12-31", InputDataTimeUnit = TimeUnit.Month };
            table.SimulatedColumns.Add(new SimulatedColumn { Name = "Month", ColumnType = SimulatedColumnKind.DateCoordinate });
            table.SimulatedColumns.Add(new SimulatedColumn { Name = "Sales", ColumnType = SimulatedColumnKind.Numeric, StartValue = 10, EndValue = 20, Variation = 2 });
            table.SimulatedColumns.Add(new SimulatedColumn { Name = "Place", ColumnType = SimulatedColumnKind.String });
            // Rows are populated before serializing. The asserts below then check the data and the
            // column kinds on the table read back.
            table.PopulateData();
            var root = Root();
            table.Serialize(root);

            // Deserialize picks the concrete table type from the element, so the cast checks that
            // the simulated kind survived.
            var read = (SimulatedGenericTable)GenericTableSerializer.Deserialize((XmlElement)root.FirstChild);

            Assert.Equal("Sim", read.Id);
            Assert.Equal(TimeUnit.Month, read.InputDataTimeUnit);
            Assert.Equal(new[] { "Month", "Sales", "Place" }, read.Columns.Select(c => c.Name));
            // Only the Numeric column is reported as numeric; DateCoordinate and String columns
            // are not.
            Assert.Equal(new[] { "Sales" }, read.NumericColumns.Select(c => c.Name));
            // One row per month for each of the 16 countries and 16 states, stamped mid-month.
            Assert.Equal(32 * 12, read.Cast<object>().Count());
            Assert.Equal(new DateTime(2012, 1, 16, 12, 0, 0), read.GetDataTimeRange().Start);
            // The first row's value rounds to the start value 10.
            Assert.Equal(10.0, Math.Round((double)read.Columns[1].GetValue(read.Cast<object>().First())), 0);
            // Each region runs from the start value to the end value, give or take the variation.
            Assert.All(read.Cast<object>(), o => Assert.InRange((double)read.Columns[1].GetValue(o), 9.0, 21.0));
            // The element's type attribute is exposed through Attributes after reading.
            Assert.Equal("Simulated", read.Attributes["type"]);
        }

        [Fact]
        public void ExcelTableRoundTripsThroughXmlWithTextAttributes()
        {
            var table = new GenericTableFromExcel { Id = "T", ExcelFilePath = "book.xlsx", SheetName = "Sheet1", InputDataTimeUnit = TimeUnit.Day };
            // A double attribute written here is expected to read back as the text "3.5".
            table.Attributes["scale"] = 3.5;
            var root = Root();
            table.Serialize(root);
            // A second table with no SheetName goes into the same root, yet the count check below
            // expects only one child, so that table writes no element.
            new GenericTableFromExcel { Id = "NoSheet", ExcelFilePath = "book.xlsx" }.Serialize(root);

            var read = (GenericTableFromExcel)GenericTableSerializer.Deserialize((XmlElement)root.FirstChild);

            Assert.Equal(1, root.ChildNodes.Count);
            Assert.Equal(new[] { "T", "book.xlsx", "Sheet1" }, new[] { read.Id, read.ExcelFilePath, read.SheetName });
            Assert.Equal(TimeUnit.Day, read.InputDataTimeUnit);
            Assert.Equal("3.5", read.Attributes["scale"]);
            // An element of an unknown name deserializes to null.
            Assert.Null(GenericTableSerializer.Deserialize(root.OwnerDocument.CreateElement("Other")));
        }

        [Fact]
        public void RefreshFindsSheetInContextOrRefreshesItself()
        {
            // The context maps an Excel file path to the tables read from that file, and each
            // table's Id is a sheet name.
            var excel = new GenericTableFromExcel { ExcelFilePath = "book.xlsx", SheetName = "Sheet1" };
            var sheet = new GenericTableFromIEnumerable { Id = "Sheet1" };
            var context = new Dictionary<string, Collection<GenericTable>> { { "book.xlsx", new Collection<GenericTable> { new GenericTableFromIEnumerable { Id = "Other" }, sheet } } };
            var server = new GenericTableFromServer();

            // A sheet named in the context is returned as that context table itself, not a copy. A
            // missing sheet gives null, and a context that is not the expected dictionary type
            // also gives null.
            Assert.Same(sheet, GenericTableSerializer.RefreshData(excel, context, 0));
            Assert.Null(GenericTableSerializer.RefreshData(new GenericTableFromExcel { ExcelFilePath = "book.xlsx", SheetName = "Gone" }, context, 0));
            Assert.Null(GenericTableSerializer.RefreshData(excel, "not a dictionary", 0));
            // When the file path is absent from the dictionary, the Excel table comes back
            // unchanged. A server table with a null context is returned unchanged as well.
            Assert.Same(excel, GenericTableSerializer.RefreshData(excel, new Dictionary<string, Collection<GenericTable>>(), 0));
            Assert.Same(server, GenericTableSerializer.RefreshData(server, null, 0));
        }

        [Fact]
        public void SourceBuildsTableFromDefaultsAndSetValues()
        {
            var source = new GenericTableSourceTest("Q");
            GenericTable byDefault = null, bySetValue = null;
            var start = new DateTime(2012, 1, 1);
            // StringParam is passed as SpecialValue.Undefined, and MainValueBase is left out for
            // the first call.
            var values = new Dictionary<string, object> { { "StartDate", start }, { "EndDate", start.AddMonths(3) }, { "StringParam", SpecialValue.Undefined } };

            // The table is read right after each call, so the test relies on the callback running
            // before BeginTableCreation returns.
            source.BeginTableCreation(values, t => byDefault = t);
            // Only the second call sees MainValueBase = 200; the first uses the default.
            values["MainValueBase"] = 200.0;
            source.BeginTableCreation(values, t => bySetValue = t);

            Assert.Equal("Q", bySetValue.Id);
            Assert.Equal(new[] { "Date", "Value", "Target", "StartDate", "EndDate", "StringParam", "TargetValueBase", "MainValueBase" }, bySetValue.Columns.Select(c => c.Name));
            var rows = bySetValue.Cast<GenericTableSourceTest.GenericTableSourceTestItem>().ToList();
            // With a three-month span, the rows fall one, two and three months after StartDate;
            // the start date itself gets no row.
            Assert.Equal(new[] { start.AddMonths(1), start.AddMonths(2), start.AddMonths(3) }, rows.Select(r => r.Date));
            // Parameter columns carry the defaults, not the values passed in.
            Assert.Equal(100.0, bySetValue.GetColumnByName("MainValueBase").GetValue(rows[0]));
            // Every value scales with the main base, shifted by the string parameter's hash.
            double offset = "".GetHashCode() % 100;
            // Rows of the two tables are paired by position, so both tables must list their months
            // in the same order.
            var ratios = rows.Zip(byDefault.Cast<GenericTableSourceTest.GenericTableSourceTestItem>(), (a, b) => a.Value / b.Value);
            Assert.All(ratios, r => Assert.Equal((200 + offset) / (100 + offset), r, 9));
            // The base GenericTableSource does not build tables itself.
            Assert.Throws<NotImplementedException>(() => new GenericTableSource().BeginTableCreation(values, t => { }));
        }

        [Fact]
        public void SourceParametersRoundTripThroughXml()
        {
            var source = new GenericTableSourceTest("Q");
            // The added TargetValueBase default of 150 is expected back after the XML round trip.
            source.AddParameter("TargetValueBase", GenericTableParameterKind.Numeric, 150.0);
            var root = Root();
            source.Serialize(root);

            var read = (GenericTableSourceTest)GenericTableSource.Deserialize((XmlElement)root.FirstChild);

            Assert.Equal("Q", read.TableName);
            Assert.Equal(150.0, read.GetParameter("TargetValueBase").DefaultValue);
            // An empty default and a DateTime default are read back too, so the read source makes
            // its table from its defaults alone.
            Assert.Equal("", read.GetParameter("StringParam").DefaultValue);
            Assert.Equal(source.GetParameter("StartDate").DefaultValue, read.GetParameter("StartDate").DefaultValue);
            GenericTable table = null;
            // An empty value dictionary forces every parameter onto its deserialized default.
            read.BeginTableCreation(new Dictionary<string, object>(), t => table = t);
            Assert.Equal(72, table.Cast<object>().Count());
        }

        [Fact]
        public void SimulatedMainTableHasMonthlyRowsPerCategoryAndKey()
        {
            var table = new SimulatedMainTable();
            var rows = table.Cast<MainTableItem>().ToList();
            // The expected range follows the current year, so the table's dates are relative to
            // today.
            var year = DateTime.Today.Year;

            // 72 matches the months between the range ends asserted below, and 5 matches the
            // category count found by the reduction test.
            Assert.Equal(72 * 5 * 12, rows.Count);
            Assert.Equal(10, table.NumericColumns.Count);
            Assert.Equal("Date", table.DateTimeColumn.Name);
            Assert.Equal(TimeUnit.Month, table.GetInputDataTimeUnit(new TimeContext()));
            var range = table.GetDataTimeRangeAdustedToTimeUnit(new TimeContext());
            // The adjusted range runs from January five years back up to the next January, with
            // the end as the first instant past the data.
            Assert.Equal(new[] { new DateTime(year - 5, 1, 1), new DateTime(year + 1, 1, 1) }, new[] { range.Start, range.End });
            Assert.Equal(14133 * 0.4 * 0.8, rows.First(r => r.FilterKey == "Item A2" && r.Category == "Category B").Metric1, 6);
            // Two separate instances end on the same Comparison5, so the simulated values repeat
            // between instances.
            Assert.Equal(new SimulatedMainTable().Cast<MainTableItem>().Last().Comparison5, rows.Last().Comparison5);
        }

        [Fact]
        public void ReducedTableSumsNumericColumnsPerCategory()
        {
            var source = new SimulatedMainTable();
            // Only Category and Metric1 are kept, with one row per category and Metric1 summed.
            var reduced = new GenericTableReduced(source, new[] { "Category", "Metric1" });
            var sums = reduced.Cast<object>().ToDictionary(r => (string)new GenericPropertyInfo("Category").GetValue(r), r => (double)new GenericPropertyInfo("Metric1").GetValue(r));
            // The sum for one key within Category A, which the reduced total is compared against
            // via the key factors.
            double rawTotal = source.Cast<MainTableItem>().Where(r => r.Category == "Category A" && r.FilterKey == "Item A1").Sum(r => r.Metric1);

            Assert.Equal(5, sums.Count);
            // Keys wrap over five key factors: 2 × (1 + .4 + .2 + .6 + .7) + 1 + .4 = 7.2.
            Assert.Equal(rawTotal * 7.2, sums["Category A"], 6);
            // Assert.Throws matches the exact type, so a missing column must raise a plain
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => new GenericTableReduced(source, new[] { "Missing" }));
        }
    }
}
