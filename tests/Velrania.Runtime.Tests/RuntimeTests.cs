/*
 * Tests the dashboard runtime's parameter and drill-through classes and the simulated sample data.
 * Source supplies parameters that all belong to object Grid1 and answer values from a dictionary
 * or from a row given as the data context. Root gives a fresh element for Serialize to append to,
 * so the written element is its first child. The simulated-data tests share SimulatedDataManager's
 * static cache, so one test's RemoveSimulatedTable affects which instances the others see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Data;
using Xunit;

namespace Velrania.Runtime.Tests
{
    // The dashboard runtime's classes that need no WPF window: parameters, drill-through and the
    // simulated sample tables.
    public class RuntimeTests
    {
        /// <summary>
        /// Each parameter it yields is a String kind on object "Grid1", and its ParameterSource
        /// points back here so values can be asked for by name.
        /// </summary>
        class Source : IProvideDashboardParameters
        {
            public Dictionary<string, object> Values = new Dictionary<string, object>();

            public IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
            {
                // Builds new parameter objects on each enumeration, one per key in Values.
                return Values.Keys.Select(k => new DashboardParameter(k, GenericTableParameterKind.String, "Grid1", null) { ParameterSource = this });
            }

            public object GetDashboardParameterValue(DashboardParameter parameter)
            {
                // Throws KeyNotFoundException for a name not in Values.
                return Values[parameter.Name];
            }

            public object GetDashboardParameterValue(DashboardParameter parameter, object dataContext)
            {
                // The data context must be a Dictionary<string, object>; any other type fails the
                // cast.
                return ((Dictionary<string, object>)dataContext)[parameter.Name];
            }
        }

        /// <summary>
        /// Each call makes a new document, and the root is attached to it so child elements can be
        /// appended.
        /// </summary>
        static XmlElement Root()
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("Root");
            doc.AppendChild(root);
            return root;
        }

        [Fact]
        public void RT_DrillThroughUriIsFilledFromTheParameters()
        {
            var source = new Source();
            source.Values["Region"] = "North & South";
            source.Values["Start"] = new DateTime(2012, 3, 4, 5, 6, 7);
            source.Values["Amount"] = 0.1;
            var schema = new DrillThroughDashboardSchema();

            // {{ Other.Id }} names an object that no parameter belongs to.
            string uri = schema.FormatUri("http://host/page?r={{ Grid1.Region }}&s={{ Grid1.Start }}&a={{ Grid1.Amount }}&x={{ Other.Id }}",
                source.GetDashboardParameters(true));

            // "North & South" becomes North+%26+South with form-style escaping; the date becomes
            // 2012-03-04T05%3a06%3a07 with its colons escaped; 0.1 stays 0.1; the unmatched
            // Other.Id placeholder is left as written.
            Assert.Equal("http://host/page?r=North+%26+South&s=2012-03-04T05%3a06%3a07&a=0.1&x={{ Other.Id }}", uri);

            var row = new Dictionary<string, object> { { "Region", "East" } };
            // With a row as the data context, the value comes from the row ("East"), not from
            // Values.
            Assert.Equal("p?East", schema.FormatUri("p?{{ Grid1.Region }}", source.GetDashboardParameters(true).Where(p => p.Name == "Region"), row));
        }

        [Fact]
        public void DrillThroughSchemaKeepsItsMappingsAndTargetInXml()
        {
            // TargetUri is set next to a target dashboard, but after the round trip it is expected
            // to be empty or null.
            var schema = new DrillThroughDashboardSchema { TargetDashboardName = "Sales", TargetDashboardHub = "Hub", TargetUri = "http://ignored" };
            // Maps List1's SelectedItem query parameter to destination object Filter, field
            // Region.
            schema.AddMapping(new DashboardParameter("SelectedItem", GenericTableParameterKind.DataQuery, "List1", "Region list"), "Filter", "Region");
            schema.AddMapping("2012", "Year", "Value");
            // A fixed value for the same destination replaces the earlier one.
            schema.AddMapping("2013", "Year", "Value");
            var root = Root();

            schema.Serialize(root);
            var copy = DrillThroughDashboardSchema.Deserialize((XmlElement)root.FirstChild);

            Assert.Equal("Sales", copy.TargetDashboardName);
            Assert.Equal("Hub", copy.TargetDashboardHub);
            Assert.Equal("", copy.TargetUri ?? "");
            var mappings = copy.Mappings.ToList();
            // One mapping from the parameter and one fixed Year value, since 2013 replaced 2012.
            Assert.Equal(2, mappings.Count);
            Assert.Equal("List1", mappings[0].Source.ObjectName);
            Assert.Equal(GenericTableParameterKind.DataQuery, mappings[0].Source.Kind);
            Assert.Equal("Region list", mappings[0].Source.ObjectDescription);
            Assert.Equal(new[] { "Filter", "Region" }, new[] { mappings[0].DestinationObjectName, mappings[0].DestinationName });
            // A fixed-value mapping has no Source and keeps its text in Value.
            Assert.Null(mappings[1].Source);
            Assert.Equal("2013", mappings[1].Value);
        }

        [Fact]
        public void DashboardParameterWithUnknownKindOrElementIsNotRead()
        {
            var root = Root();
            new DashboardParameter("Id", GenericTableParameterKind.Numeric, "Chart1", "").Serialize(root);
            var node = (XmlElement)root.FirstChild;

            // A Numeric parameter with an empty description reads back with that description and
            // no value.
            var read = DashboardParameter.Deserialize(node);
            Assert.Equal("Chart1", read.ObjectDescription);
            Assert.Null(read.GetValue());

            // An unrecognised kind name makes Deserialize return null rather than throw.
            node.SetAttribute("Kind", "Unknown");
            Assert.Null(DashboardParameter.Deserialize(node));
            // The Root element is not a parameter element, so it gives null as well.
            Assert.Null(DashboardParameter.Deserialize(root));
        }

        [Fact]
        public void RemovingAMappingByAnEqualItemRemovesTheMatchingOne()
        {
            var parameter = new DashboardParameter("Id", GenericTableParameterKind.String, "Grid1", null);
            var schema = new DrillThroughDashboardSchema();
            var kept = schema.AddMapping(parameter);
            // Adding the same parameter with the same destinations returns the existing item
            // instead of adding a second one.
            Assert.Same(kept, schema.AddMapping(parameter, "Grid1", "Id"));

            // A new MappingItem with equal fields removes the stored one, so removal compares by
            // value, not by reference.
            schema.RemoveMapping(new DrillThroughDashboardSchema.MappingItem { Source = parameter, DestinationObjectName = "Grid1", DestinationName = "Id" });

            Assert.Empty(schema.Mappings);
        }

        [Fact]
        public void SimulatedTablesAreReducedByTheRequestedFields()
        {
            var full = SimulatedDataManager.GetSimulatedTable(SimulatedDataManager.simulatedMainTableName);
            var reduced = SimulatedDataManager.GetSimulatedTableReduced(SimulatedDataManager.simulatedMainTableName, new[] { "Metric1", "Category" });

            Assert.Equal(SimulatedDataManager.simulatedMainTableName, reduced.Id);
            // The fields were asked for as Metric1, Category, but the columns are expected in the
            // order Category, Metric1.
            Assert.Equal(new[] { "Category", "Metric1" }, reduced.Columns.Select(c => c.Name).ToArray());
            var category = new GenericPropertyInfo("Category");
            var metric = new GenericPropertyInfo("Metric1");
            // Expected values: the full table grouped by Category with Metric1 summed; for
            // example, two rows of category A holding 1.5 and 2.0 give A → 3.5. The reduced table
            // must have one row per category with that sum, to 6 decimal places.
            var sums = full.Cast<object>().GroupBy(r => category.GetValue(r)).ToDictionary(g => g.Key, g => g.Sum(r => (double)metric.GetValue(r)));
            var rows = reduced.Cast<object>().ToList();
            Assert.Equal(sums.Count, rows.Count);
            foreach (var row in rows)
                Assert.Equal(sums[category.GetValue(row)], (double)metric.GetValue(row), 6);

            // The same fields in another order give the cached view; removing the table drops it.
            Assert.Same(reduced, SimulatedDataManager.GetSimulatedTableReduced(SimulatedDataManager.simulatedMainTableName, new[] { "Category", "Metric1" }));
            // After removal the next call builds a new reduced table instead of returning the
            // cached one.
            SimulatedDataManager.RemoveSimulatedTable(SimulatedDataManager.simulatedMainTableName);
            Assert.NotSame(reduced, SimulatedDataManager.GetSimulatedTableReduced(SimulatedDataManager.simulatedMainTableName, new[] { "Category", "Metric1" }));
        }

        [Fact]
        public void ReducedSimulatedTableIsSavedAsItsFieldsAndReadBackFromTheCache()
        {
            var reduced = SimulatedDataManager.GetSimulatedTableReduced(SimulatedDataManager.simulatedMainTableName, new[] { "Category", "Metric1" });
            var root = Root();

            reduced.Serialize(root);
            var node = (XmlElement)root.FirstChild;

            // The reduced table is saved as its field names joined by commas, in column order.
            Assert.Equal("Category,Metric1", node.GetAttribute("Fields"));
            // With a null second argument, reading it back finds the cached instance itself.
            Assert.Same(reduced, GenericTableReduced.Deserialize(node, null));
            Assert.Null(GenericTableReduced.Deserialize(root, null));
        }

        [Fact]
        public void UnknownSimulatedTableIsRefusedAndAllTablesGoToJson()
        {
            // Assert.Throws<Exception> needs exactly System.Exception, not a subclass.
            var e = Assert.Throws<Exception>(() => SimulatedDataManager.GetSimulatedTable("Nope"));
            Assert.Equal("Data table 'Nope' does not exist.", e.Message);

            var json = Newtonsoft.Json.Linq.JArray.Parse(SimulatedDataManager.GetFullSimulatedTablesJSON());
            // Eight simulated tables, with the main table first.
            Assert.Equal(8, json.Count);
            Assert.Equal(SimulatedDataManager.simulatedMainTableName, (string)json[0]["Name"]);
            Assert.NotEmpty(json[0]["Rows"]);
        }
    }
}
