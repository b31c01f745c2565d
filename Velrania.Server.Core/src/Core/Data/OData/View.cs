/*
 * Fetches an OData feed over HTTP and returns it as one data item of JSON rows. The view's Url
 * template is filled through ApplyParameters, and the request carries identification headers and
 * optional basic credentials. The Atom XML response is flattened into a DataSet, and its first
 * table is serialized up to maxrows. Any failure returns the exception message instead of the item
 * array.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;

using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;

using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.OData
{
    [DataType("OData")]
    public class View : DataView
    {
        /// <summary>
        /// Stored only in Properties; reading it throws when there is no Url entry.
        /// </summary>
        [JsonIgnore]
        public string Url
        {
            get
            {
                return Properties["Url"];
            }
            set
            {
                Properties["Url"] = value;
            }
        }

        /// <summary>
        /// Tells the base class that single quotes delimit literals in this query syntax.
        /// </summary>
        [JsonIgnore]
        protected override char[] QueryQuoteChars
        {
            get
            {
                return new char[] { '\'' };
            }
        }

        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                DataSet results;

                using (var client = new WebClient())
                {
                    // ApplyParameters receives two functions: one URL-encodes a value, and the
                    // other doubles single quotes as OData string literals require.
                    var urlstr = ApplyParameters(Url,
                        x => HttpUtility.UrlEncode(x),
                        x => x.Replace("'", "''"));

                    // The {{ username }} placeholder is filled after the other parameters, with
                    // the user name URL-encoded.
                    if (username != null)
                    {
                        urlstr = urlstr.Replace("{{ username }}", HttpUtility.UrlEncode(username));
                    }

                    var url = new Uri(urlstr);

                    client.Headers.Add(HttpRequestHeader.Accept, "application/atom+xml,application/xml");

                    // Custom headers tell the feed server which connection, view, hub and user
                    // made the request.
                    client.Headers.Add("velrania_dataconnectionid", DataConnectionId);
                    client.Headers.Add("velrania_dataviewid", Id);
                    client.Headers.Add("velrania_dataviewname", Name);
                    client.Headers.Add("velrania_hubid", HubId);
                    client.Headers.Add("velrania_userid", userid);
                    client.Headers.Add("velrania_username", username);

                    // Credentials written in the URL take precedence over the connection's
                    // Username and Password. Either way they are sent as a Basic header containing
                    // base64 of user:password.
                    if (!String.IsNullOrEmpty(url.UserInfo))
                    {
                        client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(url.UserInfo)));
                    }
                    else if (connection.Properties.ContainsKey("Username") && connection.Properties.ContainsKey("Password"))
                    {
                        client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(connection.Properties["Username"] + ":" + connection.Properties["Password"])));
                    }

                    // The response stream is read inside the using block, before the client is
                    // disposed.
                    using (var stream = client.OpenRead(url))
                        results = LoadAtomXmlData(stream);
                }

                bool isComplete = false;
                // An unrecognised root element produces no tables; Data then becomes an empty
                // string and isComplete stays false.
                var data = results.Tables.Count > 0 ? results.Tables[0].DataTableToJson(maxrows, out isComplete) : "";

                var di = new DataItem
                {
                    DataType = "OData",
                    DocumentName = Name,
                    Guid = Guid,
                    Data = data,
                    IsComplete = !isComplete,
                    Modified = DateTime.UtcNow
                };

                var dataItems = new DataItem[] { di };

                DataItems = dataItems;

                return dataItems;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Parses the whole response into a DOM first, because the conversion below needs XPath
        /// queries over it.
        /// </summary>
        private DataSet LoadAtomXmlData(Stream stream)
        {
            var doc = new XmlDocument();
            doc.Load(XmlReader.Create(stream));

            return LoadAtomXmlData(doc);
        }

        /// <summary>
        /// Handles two response shapes. For a feed or a single entry, each m:properties element
        /// becomes one row, and each child holding exactly one text node becomes a column; nested,
        /// empty or null-valued properties are skipped. For a service document, each collection
        /// href becomes an empty table named after it, which lists the available sets.
        /// </summary>
        private DataSet LoadAtomXmlData(XmlDocument input)
        {
            var set = new DataSet("DataSet");

            var ns = new XmlNamespaceManager(input.NameTable);
            ns.AddNamespace("atom", "http://www.w3.org/2005/Atom");
            ns.AddNamespace("x", "http://www.w3.org/2007/app");
            ns.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

            if (input.DocumentElement.Name.ToLower() == "feed" || input.DocumentElement.Name.ToLower() == "entry")
            {
                var doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement("DataSet"));

                var tableElementName = "DataTable";
                var titleNode = input.DocumentElement.SelectSingleNode("atom:title", ns);
                if (titleNode != null && !String.IsNullOrEmpty(titleNode.InnerText))
                {
                    // Spaces are replaced because XML element names cannot contain them. A feed
                    // without a title falls back to the element name DataTable.
                    tableElementName = titleNode.InnerText.Replace(" ", "_");
                }

                foreach (XmlNode node in input.SelectNodes("//m:properties", ns))
                {
                    var table = doc.CreateElement(tableElementName);
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.ChildNodes.Count == 1 && child.FirstChild.NodeType == XmlNodeType.Text)
                        {
                            var column = doc.CreateElement(child.LocalName);
                            column.AppendChild(doc.CreateTextNode(child.FirstChild.Value));

                            table.AppendChild(column);
                        }
                    }

                    doc.DocumentElement.AppendChild(table);
                }

                // ReadXml infers the tables and columns from the rebuilt element names, so the
                // column set depends on which properties appear in the rows.
                set.ReadXml(XmlReader.Create(new StringReader(doc.OuterXml)));
            }
            else if (input.DocumentElement.Name.ToLower() == "service")
            {
                foreach (XmlNode node in input.SelectNodes("//x:collection", ns))
                {
                    if (node.Attributes["href"] != null)
                    {
                        set.Tables.Add(new DataTable(node.Attributes["href"].Value));
                    }
                }
            }

            return set;
        }
    }
}
