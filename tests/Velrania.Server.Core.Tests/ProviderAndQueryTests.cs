/*
 * Checks the data provider schema service and the SQL view's placeholder binding without a
 * database. The first test validates the embedded schema resources against the service's own
 * schema set. It then runs connection strings through parse, resolve, validate, merge and build.
 * The second test reaches the view's parameter binding through a small subclass and checks the
 * rewritten text and the bound values in order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using Raven.Client.Embedded;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.DataProviders;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Services;
using Xunit;

namespace Velrania.Server.Core.Tests
{
    public class ProviderAndQueryTests
    {
        [Fact]
        public void ProviderSchemasParseResolveBuildAndValidate()
        {
            // An embedded store marks the core service, so user schemas come from disk, not REST.
            var service = new DataProviderService(new EmbeddableDocumentStore(), null);
            var assembly = typeof(DataProviderService).Assembly;
            var xsd = service.GetXmlSchemaSet();
            // Each embedded resource whose name contains .DataProviderSchemas. and ends in .xml is
            // validated; the handler rethrows, so the first warning or error fails the test.
            foreach (var name in assembly.GetManifestResourceNames().Where(x => x.Contains(".DataProviderSchemas.") && x.EndsWith(".xml")))
                XDocument.Load(assembly.GetManifestResourceStream(name)).Validate(xsd, (o, e) => { throw e.Exception; });

            // The distinct types, upper-cased and sorted, must be exactly these five, so a schema
            // that adds a type or drops one breaks this check.
            Assert.Equal(new[] { "ODBC", "OLEDB", "SQL", "SQLAZURE", "SSAS" },
                service.GetDataProviderSchemas().Select(x => x.Type.ToUpper()).Distinct().OrderBy(x => x));

            var provider = service.ParseConnectionString("Odbc", "Driver={PostgreSQL ANSI};Server=127.0.0.1;Port=5432;Database=sales;Uid=report;Pwd=s3cret");
            // Resolution picks a schema from the parsed properties: the driver in the string
            // decides the id, and a different driver below gives a different one.
            var schema = service.ResolveDataProviderSchema("Odbc", provider);
            Assert.Equal("odbcpostgresql", schema.Id);
            service.ValidateDataProvider(schema, provider);
            Assert.StartsWith("Driver={PostgreSQL ANSI};", schema.BuildConnectionString(provider));
            Assert.Equal("odbcmariadb", service.ResolveDataProviderSchema("Odbc", service.ParseConnectionString("Odbc", "Driver={MariaDB Unicode};Server=db")).Id);

            var sql = service.ParseConnectionString("Sql", "Server=db;Database=sales;Trusted_Connection=yes");
            var sqlschema = service.ResolveDataProviderSchema("Sql", sql);
            service.ValidateDataProvider(sqlschema, sql);
            // Trusted_Connection=yes in the parsed string comes out of the merge as Integrated
            // Security with the value True.
            Assert.Equal("True", service.MergeDataProviderSchema("Sql", sqlschema, sql).Properties.Single(x => x.Name == "Integrated Security").Value);

            // Copies every property but swaps the port's value for a word, so validating against
            // the same schema must fail with a not-a-number message.
            var bad = new DataProvider { Properties = provider.Properties.Select(x => new DataProviderProperty { Name = x.Name, Value = x.Name.ToLower() == "port" ? "fifty" : x.Value }).ToList() };
            var ex = Assert.Throws<DataProviderSchemaValidationException>(() => service.ValidateDataProvider(schema, bad));
            Assert.Contains("not a number", ex.Message);
        }

        /// <summary>
        /// Wraps ApplyParameters so the test gets the rewritten text back and the bound parameters
        /// as an array.
        /// </summary>
        private class SqlViewProbe : Velrania.Server.Core.Data.Sql.View
        {
            public string Apply(string text, DataParameter[] parameters, out SqlParameter[] bound)
            {
                IEnumerable<SqlParameter> p;
                ApplyParameters(text, parameters, out text, out p);
                bound = p.ToArray();
                return text;
            }
        }

        [Fact]
        public void PlaceholderFunctionsBecomeBoundSqlParameters()
        {
            SqlParameter[] bound;
            var text = new SqlViewProbe().Apply(
                "SELECT * FROM t WHERE r IN ({{ EXPANDLIST(regions) }}) AND n LIKE '{{ REPLACE(name,'*','%') }}'" +
                " AND d < {{ DATEADD(start,M,1) }} AND c = {{ ISEMPTY(code,none) }} AND k = {{ top }} AND z = {{ NOSUCH(x) }}",
                new[]
                {
                    new DataParameter { Name = "regions", Type = "String", Value = "N,S" },
                    new DataParameter { Name = "name", Type = "String", Value = "Sm*" },
                    new DataParameter { Name = "start", Type = "DateTime", Value = "2024-01-31" },
                    new DataParameter { Name = "code", Type = "String", Value = "" },
                    new DataParameter { Name = "top", Type = "Number", Value = "many" }
                }, out bound);

            // Each recognized placeholder becomes numbered parameters in order. The list N,S
            // yields @p1 and @p2, the quotes around the REPLACE placeholder are dropped with it,
            // and the unknown NOSUCH function stays as written.
            Assert.Equal("SELECT * FROM t WHERE r IN (@p1,@p2) AND n LIKE @p3 AND d < @p4 AND c = @p5 AND k = @p6 AND z = {{ NOSUCH(x) }}", text);
            Assert.Equal(new[] { "@p1", "@p2", "@p3", "@p4", "@p5", "@p6" }, bound.Select(x => x.ParameterName));
            // Traced values: N and S come from splitting the list, and Sm* becomes Sm% through the
            // replace. One month after the last day of a month clamps to the end of the shorter
            // month. The empty code falls back to none, and the non-numeric Number value binds as
            // 0 as a double.
            Assert.Equal(new object[] { "N", "S", "Sm%", "2024-02-29", "none", 0d }, bound.Select(x => x.Value));
        }
    }
}
