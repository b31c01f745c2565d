/*
 * Runs a small HTTP server on a free loopback port, answering fixed XML by path from a background
 * thread, and drives the Soap, OData, SharePoint, Null and FileSystem data kinds against it or
 * against xlsx files written to a temporary folder. The server thread records each request's
 * Authorization header so tests can check what credentials went out. xUnit builds a new instance
 * for every test, so each test gets its own port, folder and header list, and Dispose stops the
 * server and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Velrania.Server.Core.Data;
using Xunit;

namespace Velrania.Server.Core.Tests
{
    // Each data kind's connection test and view refresh, as DataServiceBase.UpdateView calls
    // GetData, over sources made here: xlsx workbooks in a folder and XML, Atom and SharePoint
    // list feeds served on 127.0.0.1.
    public class DataKindTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        /// <summary>
        /// A unique folder per instance; it is created only when a test writes a workbook, which is
        /// why Dispose checks that it exists.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "velrania-kinds-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled from the server thread, so each addition is made under a lock on the list; a
        /// request without the header adds null.
        /// </summary>
        private readonly List<string> _authorizations = new List<string>();

        public DataKindTests()
        {
            Velrania.Tests.MonoConfiguration.KeepTestSettings();
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // at once so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with '/'; this one covers every path on the port.
            _listener.Prefixes.Add(_url + "/");
            _listener.Start();
            // A background thread does not keep the test process alive while it waits in
            // GetContext.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext in Serve throw, which ends the
            // server thread.
            _listener.Close();
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Atom namespace plus the d: and m: prefixes that Entry's property XML uses.
        /// </summary>
        private const string Atom = "xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\"";

        /// <summary>
        /// Wraps property elements in one Atom entry with an edit link and application/xml content,
        /// the row shape used by the feeds served below.
        /// </summary>
        private static string Entry(string properties)
        {
            return "<entry><link rel=\"edit\" href=\"x\"/><content type=\"application/xml\"><m:properties>" + properties + "</m:properties></content></entry>";
        }

        /// <summary>
        /// Handles one request at a time until the listener stops; each branch chooses a body by
        /// path, and the status is derived from that choice afterwards.
        /// </summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is closed GetContext throws, and returning ends the loop.
                try { context = _listener.GetContext(); }
                catch { return; }
                var request = context.Request;
                lock (_authorizations)
                    _authorizations.Add(request.Headers["Authorization"]);
                string body = null;
                // SOAP sales keeps rows whose region starts with the region query value
                // (region=East keeps East:10 and East:5, split at the colon into region and
                // amount); the OData Sales feed has its single row only when the filter arrives as
                // Region eq 'O''Hara'; SharePoint's Sales list challenges requests without
                // Authorization, then serves two pages, the first linking to the second with
                // $skiptoken=1, every row also carrying ContentType and Version.
                if (request.Url.AbsolutePath == "/soap/sales.xml")
                    body = "<sales>" + string.Concat(new[] { "East:10", "West:20", "East:5" }.Where(x => request.QueryString["region"] == null || x.StartsWith(request.QueryString["region"])).Select(x => "<sale><region>" + x.Split(':')[0] + "</region><amount>" + x.Split(':')[1] + "</amount></sale>")) + "</sales>";
                else if (request.Url.AbsolutePath == "/odata/")
                    body = "<service xmlns=\"http://www.w3.org/2007/app\" xmlns:atom=\"http://www.w3.org/2005/Atom\"><workspace><atom:title>Default</atom:title><collection href=\"Sales\"><atom:title>Sales</atom:title></collection><collection href=\"Regions\"><atom:title>Regions</atom:title></collection></workspace></service>";
                else if (request.Url.AbsolutePath == "/odata/Sales")
                    body = "<feed " + Atom + "><title type=\"text\">Sales</title>" + (request.QueryString["$filter"] == "Region eq 'O''Hara'" ? Entry("<d:Region>O'Hara</d:Region><d:Amount m:type=\"Edm.Int32\">7</d:Amount>") : "") + "</feed>";
                else if (request.Url.AbsolutePath == "/sp/_vti_bin/listdata.svc/")
                    body = "<service xmlns=\"http://www.w3.org/2007/app\"/>";
                else if (request.Url.AbsolutePath == "/sp/_vti_bin/listdata.svc/Sales" && request.Headers["Authorization"] == null)
                    context.Response.AddHeader("WWW-Authenticate", "Basic");
                else if (request.Url.AbsolutePath == "/sp/_vti_bin/listdata.svc/Sales")
                    body = request.QueryString["$skiptoken"] == null
                        ? "<feed " + Atom + "><title>Sales</title>" + Entry("<d:Title>East</d:Title><d:Amount>10</d:Amount><d:ContentType>Item</d:ContentType><d:Version>1.0</d:Version>") + "<link rel=\"next\" href=\"" + _url + "/sp/_vti_bin/listdata.svc/Sales?$skiptoken=1\"/></feed>"
                        : "<feed " + Atom + "><title>Sales</title>" + Entry("<d:Title>West</d:Title><d:Amount>20</d:Amount><d:ContentType>Item</d:ContentType><d:Version>1.0</d:Version>") + "</feed>";
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                // 200 when a body was chosen; the SharePoint challenge leaves the body null but
                // adds WWW-Authenticate, giving 401; any other unmatched path gives 404.
                context.Response.StatusCode = body != null ? 200 : context.Response.Headers["WWW-Authenticate"] != null ? 401 : 404;
                // Each answer has its length and closes its connection, as an HTTP/1.0 server's does.
                context.Response.KeepAlive = false;
                // The exact length lets the client read the whole body without waiting for more
                // data.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.ContentType = "application/xml";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Item(object result)
        {
            // GetData returns either DataItem[] or a string, as the 404 checks show; a string
            // fails here with its own text as the message, and Single requires exactly one item.
            Assert.True(result is DataItem[], result as string);
            return ((DataItem[])result).Single().Data;
        }

        private static DataParameter Parameter(string name, string value)
        {
            return new DataParameter { Name = name, Type = "String", Value = value };
        }

        [Fact]
        public void SoapReadsTheConnectionUrlWithParametersAndBasicAuth()
        {
            // The {{ region }} placeholder is filled from the view's parameter, so the server sees
            // region=East and returns no West row.
            var connection = new Data.Soap.Connection { Properties = new Dictionary<string, string> { { "Url", _url + "/soap/sales.xml?region={{ region }}" }, { "Username", "reader" }, { "Password", "secret" } } };
            var view = new Data.Soap.View { Name = "Sales", Guid = "g1", Parameters = new List<DataParameter> { Parameter("region", "East") } };

            var data = Item(view.GetData(connection, CancellationToken.None, 100, 30));

            Assert.Contains("10", data);
            Assert.DoesNotContain("West", data);
            // Proves the username and password went out as Basic credentials: "reader:secret" as
            // UTF-8, then Base64.
            Assert.Contains("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("reader:secret")), _authorizations);
            // Test returns true on success and otherwise a message, which for a missing document
            // includes the 404 status.
            Assert.Equal(true, new Data.Soap.Connection { Properties = new Dictionary<string, string> { { "Url", _url + "/soap/sales.xml" } } }.Test());
            Assert.Contains("404", (string)new Data.Soap.Connection { Properties = new Dictionary<string, string> { { "Url", _url + "/soap/missing.xml" } } }.Test());
        }

        // UpdateView takes its row limit from the instance settings; a blank max records field
        // keeps the default limit.
        [Fact]
        public void ABlankMaxRecordsSettingStillRefreshesAViewWithItsRows()
        {
            var connection = new Data.Soap.Connection { Properties = new Dictionary<string, string> { { "Url", _url + "/soap/sales.xml" } } };
            var view = new Data.Soap.View { Name = "Sales", Guid = "g6" };
            // The computed limit goes to GetData as its row limit, and West, the second of the
            // three served rows, must survive it.
            var maxrecords = Util.SettingsUtil.GetDataViewMaxRecords(new Dictionary<string, string> { { "dataviews.maxrecords", "" } });

            var data = Item(view.GetData(connection, CancellationToken.None, maxrecords, 30));

            Assert.Contains("West", data);
        }

        [Fact]
        public void ODataReadsAFeedThroughItsUrlParameterAndListsAServiceDocument()
        {
            // The OData connection carries no properties; the view's Url holds the whole address.
            var connection = new Data.OData.Connection { Properties = new Dictionary<string, string>() };
            var view = new Data.OData.View { Name = "Sales", Guid = "g2", Parameters = new List<DataParameter> { Parameter("name", "O'Hara") } };
            // The template puts the value inside single quotes, so substituting O'Hara must double
            // its apostrophe to match what the server answers.
            view.Url = _url + "/odata/Sales?$filter=Region eq '{{ name }}'";

            var feed = Item(view.GetData(connection, CancellationToken.None, 100, 30));
            // The same view pointed at the service root returns the service document, whose
            // collection titles include Sales.
            view.Url = _url + "/odata/";
            var service = Item(view.GetData(connection, CancellationToken.None, 100, 30));

            Assert.Contains("O'Hara", feed);
            Assert.Contains("7", feed);
            Assert.Contains("Sales", service);
            view.Url = _url + "/odata/Missing";
            // An unknown feed comes back as a string naming the 404 instead of as items.
            Assert.Contains("404", (string)view.GetData(connection, CancellationToken.None, 100, 30));
        }

        [Fact]
        public void SharePointMergesPagesAndDropsSystemColumns()
        {
            // Server is the site root; the served list lives under its _vti_bin/listdata.svc path.
            var connection = new Data.SharePoint.Connection { Properties = new Dictionary<string, string> { { "Server", _url + "/sp" }, { "Username", "u" }, { "Password", "p" } } };
            // ListName "Sales" matches the list path the server answers; the empty QueryString
            // leaves the request unfiltered.
            var view = new Data.SharePoint.View { Name = "Sales", Guid = "g3", Properties = new Dictionary<string, string> { { "ListName", "Sales" }, { "QueryString", "" } } };

            // Three refreshes: each must close its responses, or Mono holds the connections.
            var data = Item(view.GetData(connection, CancellationToken.None, 100, 30));
            // Every refresh must produce identical data, with both pages merged the same way each
            // time.
            Assert.Equal(data, Item(view.GetData(connection, CancellationToken.None, 100, 30)));
            Assert.Equal(data, Item(view.GetData(connection, CancellationToken.None, 100, 30)));

            Assert.Contains("East", data);
            Assert.Contains("West", data);
            // ContentType and Version appear on every served row, so their absence shows system
            // columns are removed.
            Assert.DoesNotContain("ContentType", data);
            Assert.DoesNotContain("Version", data);
            Assert.Equal(true, connection.Test());
            // A site path the server does not know makes Test return a message string instead of
            // true.
            connection.Properties["Server"] = _url + "/nosite";
            Assert.IsType<string>(connection.Test());
        }

        [Fact]
        public void NullGivesOneEmptyItem()
        {
            var view = new Data.Null.View { Name = "Nothing", Guid = "g4" };

            // The Null kind yields a single item that carries the view's Guid and null Data.
            var items = (DataItem[])view.GetData(new Data.Null.Connection(), CancellationToken.None, 100, 30);

            Assert.Equal("g4", items.Single().Guid);
            Assert.Null(items.Single().Data);
            Assert.Equal(true, new Data.Null.Connection().Test());
        }

        // A minimal xlsx package: one inline-string or number cell per value.
        private void Workbook(string name, params KeyValuePair<string, object[][]>[] sheets)
        {
            // Creating the folder here means it exists only in tests that write workbooks.
            Directory.CreateDirectory(_folder);
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // Create mode fails if the file already exists, so each workbook name can be written
            // once per test.
            using (var zip = ZipFile.Open(Path.Combine(_folder, name), ZipArchiveMode.Create))
            {
                // Each entry is written and closed before the next one is created, as an archive
                // in Create mode allows only one open entry.
                Action<string, string> add = (path, text) =>
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(path).Open()))
                        writer.Write(text);
                };
                // Declares the workbook part plus one worksheet part per sheet, numbered from 1 in
                // sheet order.
                add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + string.Concat(sheets.Select((s, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
                // The package relationship points to xl/workbook.xml; the workbook relationships
                // map rIdN to worksheets/sheetN.xml for the Nth sheet.
                add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + relations + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                add("xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + relations + "\"><sheets>" + string.Concat(sheets.Select((s, i) => "<sheet name=\"" + s.Key + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>");
                add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(sheets.Select((s, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + relations + "/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>")) + "</Relationships>");
                // Cell references are a column letter plus a row number: value 0 of row 0 is A1,
                // value 1 of row 1 is B2, so only columns A to Z can be named; strings become
                // inline strings and other values numeric v elements.
                for (var i = 0; i < sheets.Length; i++)
                    add("xl/worksheets/sheet" + (i + 1) + ".xml", "<worksheet xmlns=\"" + main + "\"><sheetData>" + string.Concat(sheets[i].Value.Select((row, r) => "<row r=\"" + (r + 1) + "\">" + string.Concat(row.Select((value, c) => value is string
                        ? "<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + value + "</t></is></c>"
                        : "<c r=\"" + (char)('A' + c) + (r + 1) + "\"><v>" + value + "</v></c>")) + "</row>")) + "</sheetData></worksheet>");
            }
        }

        [Fact]
        public void FileSystemGivesAnItemPerWorksheetWithStableIds()
        {
            // Two workbooks with three sheets in all; each sheet must become its own item named
            // after workbook and sheet, such as "Sales - Q1".
            Workbook("Sales.xlsx", new KeyValuePair<string, object[][]>("Q1", new[] { new object[] { "Region", "Amount" }, new object[] { "East", 10 } }), new KeyValuePair<string, object[][]>("Q2", new[] { new object[] { "Region", "Amount" }, new object[] { "West", 20 } }));
            Workbook("Costs.xlsx", new KeyValuePair<string, object[][]>("Main", new[] { new object[] { "Item", "Cost" }, new object[] { "Rent", 5 } }));
            var connection = new Data.FileSystem.Connection { Properties = new Dictionary<string, string> { { "Path", _folder } } };
            var view = new Data.FileSystem.View { Name = "Books", Guid = "g5" };

            var first = (DataItem[])view.GetData(connection, CancellationToken.None, 100, 30);
            // UpdateGuids runs between two reads, and the ids matched by document name must stay
            // the same across it.
            view.UpdateGuids();
            var second = (DataItem[])view.GetData(connection, CancellationToken.None, 100, 30);

            Assert.Equal(new[] { "Costs - Main", "Sales - Q1", "Sales - Q2" }, first.Select(x => x.DocumentName).OrderBy(x => x));
            Assert.Contains("West", first.Single(x => x.Name == "Q2").Data);
            Assert.Contains("Rent", first.Single(x => x.Name == "Main").Data);
            Assert.Equal(first.OrderBy(x => x.DocumentName).Select(x => x.Guid), second.OrderBy(x => x.DocumentName).Select(x => x.Guid));
            // Every sheet gets its own id: three items, three distinct values.
            Assert.Equal(3, first.Select(x => x.Guid).Distinct().Count());
            Assert.Equal(true, connection.Test());
            // A missing folder makes Test return a message string instead of true.
            Assert.IsType<string>(new Data.FileSystem.Connection { Properties = new Dictionary<string, string> { { "Path", Path.Combine(_folder, "missing") } } }.Test());
        }
    }
}
