/*
 * Fetches a SharePoint list through its list data service and returns it as one JSON DataItem. The
 * URL combines the connection's Server, a cleaned list name and an optional parameterised query.
 * Each page is parsed by Connection.LoadXmlData and merged into one table, following Atom next
 * links until none remain. The listed columns are then removed and the table is serialized.
 */
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Util;
using NLog;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace Velrania.Server.Core.Data.SharePoint
{
    [DataType("SharePoint")]
    public class View : DataView
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        [JsonIgnore]
        public string ListName
        {
            get { return Properties["ListName"]; }
        }

        [JsonIgnore]
        public string QueryString
        {
            get { return Properties["QueryString"]; }
        }

        [JsonIgnore]
        protected override char[] QueryQuoteChars
        {
            get { return new[] { '\'' }; }
        }

        /// <summary>
        /// Returns the DataItem array, which is also stored in DataItems, or the exception message
        /// as a string on any failure, so callers must check which type came back.
        /// </summary>
        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                // Add any hidden columns here...
                var hideColumns = new List<string>
                    {
                        "ContentTypeID",
                        "ContentType",
                        "Modified",
                        "Created",
                        "CreatedById",
                        "ModifiedById",
                        "Owshiddenversion",
                        "Version",
                        "Path"
                    };

                // Ensure the data type of "list name" is safe as a URL string...
                var url = connection.Properties["Server"];
                // Removes characters not usable in a list path, spaces included, before
                // URL-encoding, so Sales & Ops becomes SalesOps.
                var listName = HttpUtility.UrlEncode(Regex.Replace(ListName, @"[~#%&*{}\\:<>?/+|"" ]", ""));
                // A missing or blank QueryString adds nothing. Otherwise ApplyParameters gets URL encoding
                // and a function that doubles single quotes, turning O'Brien into O''Brien.
                var qs = !string.IsNullOrWhiteSpace(QueryString) ?
                         string.Format("?{0}", ApplyParameters(QueryString, HttpUtility.UrlEncode,
                                                               x => x.Replace("'", "''"))) : "";

                var sharepointUri = string.Format("{0}/_vti_bin/listdata.svc/{1}{2}", url, listName, qs);

                var data = new DataSet { EnforceConstraints = false };
                bool complete = false;

                // Paging result supported seamlessly across multiple HTTP requests...
                while (string.IsNullOrEmpty(sharepointUri) == false)
                {
                    using (var wc = new WebClient())
                    {
                        // The password is read from Properties exactly as stored, so the
                        // connection has to be in its decrypted state when this runs.
                        wc.Credentials = new NetworkCredential(connection.Properties["Username"], connection.Properties["Password"]);
                        var uri = new Uri(sharepointUri);
                        wc.Headers.Add(HttpRequestHeader.Accept, "application/atom+xml,application/xml");
                        XDocument xdoc;
                        using (var stream = wc.OpenRead(uri))
                            xdoc = XDocument.Load(stream);

                        var table = Connection.LoadXmlData(xdoc);

                        // The first page's table is cloned without its rows and becomes the
                        // accumulator for all pages.
                        if (data.Tables.Count == 0)
                            data.Tables.Add(table.Clone());

                        data.Tables[0].Constraints.Clear();
                        // Merge also adds columns that appear only on later pages, which matters
                        // because each page's schema is inferred from the rows it holds.
                        data.Tables[0].Merge(table);

                        var next = xdoc.Descendants().Where(p => p.Name.LocalName == "link" && p.Attribute("rel").Value.ToLower() == "next").FirstOrDefault();
                        // A missing next link, or one without href, sets the URI to null and ends
                        // the loop. Otherwise the href is fetched next.
                        sharepointUri = (next == null || next.Attributes().Any(x => x.Name == "href") == false) ? null : next.Attribute("href").Value;
                    }
                }

                try
                {
                    hideColumns.ForEach(x => { if (data.Tables[0].Columns.Contains(x)) data.Tables[0].Columns.Remove(x); });
                    // KPI views serialize only the first column. IsComplete stores the negation of
                    // the flag that DataTableToJson reports; on the KPI path that flag stays
                    // false, so IsComplete is true.
                    var json = KpiId == null ?
                        data.Tables[0].DataTableToJson(maxrows, out complete) :
                        data.Tables[0].DataTableFirstColumnToJson();

                    var overview = new DataItem[] { new DataItem { DataType = "SharePoint", DocumentName = Name, Guid = Guid, Data = json, IsComplete = !complete, Modified = DateTime.UtcNow } };
                    DataItems = overview;
                    return overview;
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex.StackTrace);
                    throw new Exception(ex.Message);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
