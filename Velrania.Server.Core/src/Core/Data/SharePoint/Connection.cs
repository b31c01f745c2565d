/*
 * Tests a SharePoint server's list data service with NTLM credentials and turns SharePoint or
 * plain XML responses into a single DataTable. LoadXmlData is called by the SharePoint View for
 * every page. It flattens the document through SimplifyXml, which picks the Atom path or the
 * generic recursive copy, then infers a schema from the result and reads the rows into it. Encrypt
 * and Decrypt rewrite only the stored Password, so anything reading Properties sees whichever form
 * was written last.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.SharePoint
{
    [DataType("SharePoint")]
    public class Connection : DataConnection
    {
        [JsonIgnore]
        public string Username
        {
            get { return Properties["Username"]; }
        }

        [JsonIgnore]
        public string Password
        {
            get { return Properties["Password"]; }
        }

        [JsonIgnore]
        public string Server
        {
            get { return Properties["Server"]; }
        }

        /// <summary>
        /// Returns true when an authenticated GET of the list data service root succeeds, and
        /// otherwise the failure message as a string, so no exception leaves this method.
        /// </summary>
        public override object Test()
        {
            try
            {
                var cache = new CredentialCache { { new Uri(Server), "NTLM", new NetworkCredential(Username, Password) } };

                var request = new HttpRequestMessage(HttpMethod.Get, Server + "/_vti_bin/listdata.svc/");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));

                using (request)
                using (var client = new HttpClient(new HttpClientHandler { Credentials = cache }))
                {
                    // A non-success status becomes an exception inside the continuation. Wait rethrows
                    // it, as it does any transport failure, wrapped in an AggregateException that the
                    // catch blocks reduce to its message.
                    var task = client.SendAsync(request).ContinueWith(response =>
                    {
                        using (var result = response.Result)
                        {
                            if (!result.IsSuccessStatusCode)
                                throw new Exception(result.ReasonPhrase);
                        }
                    });

                    try
                    {
                        task.Wait();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public override void Encrypt(string key)
        {
            var password = HelperUtil.GetPossiblyNullDictionaryValue(Properties, "Password");
            if (password != null)
                Properties["Password"] = CryptoUtil.Encrypt(password, key);
        }

        public override void Decrypt(string key)
        {
            var password = HelperUtil.GetPossiblyNullDictionaryValue(Properties, "Password");
            if (password != null)
                Properties["Password"] = CryptoUtil.Decrypt(password, key);
        }

        /// <summary>
        /// Always returns the first table of the filled DataSet. If none of the three reads
        /// produces a table, indexing it throws.
        /// </summary>
        public static DataTable LoadXmlData(XDocument xDoc)
        {
            var tmp = new DataSet();
            var inputDoc = new XmlDocument();

            using (var xmlReader = xDoc.CreateReader())
                inputDoc.Load(xmlReader);

            var doc = SimplifyXml(inputDoc);

            var schemaSet = new XmlSchemaSet();
            var schemaInference = new XmlSchemaInference();
            schemaSet = schemaInference.InferSchema(XmlReader.Create(new StringReader(doc.OuterXml)));

            tmp = schemaSet.ToDataSet();
            // Kept off so that rows breaking keys or nullability rules in the inferred schema
            // still load instead of throwing.
            tmp.EnforceConstraints = false;
            // IgnoreSchema reads data into the tables already built from the inferred schema and
            // discards anything that doesn't match them.
            tmp.ReadXml(XmlReader.Create(new StringReader(doc.OuterXml)), XmlReadMode.IgnoreSchema);
            if (tmp.Tables.Count == 0)
                tmp.ReadXml(XmlReader.Create(new StringReader(doc.InnerXml)), XmlReadMode.IgnoreSchema);
            // This last fallback parses the text content as XML, so it yields a table only when
            // that text is itself XML markup.
            if (tmp.Tables.Count == 0)
                tmp.ReadXml(XmlReader.Create(new StringReader(doc.InnerText)), XmlReadMode.IgnoreSchema);
            return tmp.Tables[0];
        }

        /// <summary>
        /// Flattens an OData Atom feed. Each m:properties element becomes one item element under an
        /// items root, with one child per property named by its local name, so d:Title with text
        /// Report becomes Title with text Report.
        /// </summary>
        private static XmlDocument SimplifyAtomXml(XmlDocument input)
        {
            var manager = new XmlNamespaceManager(input.NameTable);
            manager.AddNamespace("atom", "http://www.w3.org/2005/Atom");
            manager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
            manager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");

            var document = new XmlDocument();
            document.AppendChild(document.CreateElement("items"));

            foreach (XmlNode element in input.SelectNodes("//m:properties", manager))
            {
                var newElement = document.CreateElement("item");
                XmlAttribute xmlns = document.CreateAttribute("xmlns");
                xmlns.Value = "http://www.velrania.com/item";
                newElement.Attributes.Append(xmlns);
                foreach (XmlNode node in element.ChildNodes)
                {
                    // Only properties holding exactly one text node are copied. Empty or
                    // null-valued properties, and complex values with nested elements, are
                    // skipped.
                    if (node.ChildNodes.Count == 1 && node.FirstChild.NodeType == XmlNodeType.Text)
                    {
                        var newNode = document.CreateElement(node.LocalName);
                        newNode.AppendChild(document.CreateTextNode(node.FirstChild.Value));
                        newElement.AppendChild(newNode);
                    }
                }
                document.DocumentElement.AppendChild(newElement);
            }


            return document;
        }

        /// <summary>
        /// Recursively copies text nodes and non-empty elements by local name only, dropping
        /// attributes, prefixes, empty elements, comments and every other node type. For example,
        /// a:Row with attribute x="1", holding a:Id 5 and an empty a:Note, comes out as Row holding
        /// Id 5.
        /// </summary>
        private static void SimplifyNodes(XmlNode input, XmlNode output)
        {
            foreach (XmlNode node in input.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Text)
                {
                    XmlNode copy = output.OwnerDocument.CreateTextNode(node.Value);
                    output.AppendChild(copy);
                    continue;
                }

                if (node.NodeType == XmlNodeType.Element && node.HasChildNodes)
                {
                    XmlNode copy = output.OwnerDocument.CreateElement(node.LocalName);
                    output.AppendChild(copy);
                    SimplifyNodes(node, copy);
                }
            }
        }

        private static XmlDocument SimplifyXml(XmlDocument input)
        {
            if (input.DocumentElement.Name.ToLower() == "feed")
            {
                return SimplifyAtomXml(input);
            }
            var document = new XmlDocument();
            // The original root element itself is not copied, only its children. They go under a
            // new DataSet root so that ReadXml reads them as table rows.
            document.AppendChild(document.CreateElement("DataSet"));
            SimplifyNodes(input.DocumentElement, document.DocumentElement);
            return document;
        }
    }
}
