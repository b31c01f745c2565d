/*
 * Stores a web service URL and password, checks that the URL returns XML that loads into at least
 * one table, and converts XML streams into a DataSet. LoadXmlData flattens the document through
 * SimplifyXml, taking the Atom path for feeds and a recursive copy otherwise, and lets ReadXml
 * infer tables from the result. The Soap View calls it for every request.
 */
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Xml;

namespace Velrania.Server.Core.Data.Soap
{
    [DataType("Soap")]
    public class Connection : DataConnection
    {
        [JsonIgnore]
        public string Url
        {
            get { return Properties["Url"]; }
            set { Properties["Url"] = value; }
        }
        
        /// <summary>
        /// Requests the Url with no added headers or credentials. Returns true when a table loads,
        /// and a message when nothing loads or the request fails.
        /// </summary>
        public override object Test()
        {
            try
            {
                DataSet data;
                using (var wc = new System.Net.WebClient())
                {
                    using (var stream = wc.OpenRead(Url))
                        data = LoadXmlData(stream);
                }

                return data.Tables.Count > 0 ? (object)true : "Couldn't load data.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Unlike the SharePoint version, no schema is inferred beforehand: ReadXml infers it from
        /// the data, and every resulting table is returned, with callers using the first. The
        /// fallback reads retry with the inner markup, then with the text content parsed as XML.
        /// </summary>
        public static DataSet LoadXmlData(Stream stream)
        {
            var tmp = new DataSet();
            var inputDoc = new XmlDocument();
            inputDoc.Load(XmlReader.Create(stream));
            var doc = SimplifyXml(inputDoc);
            tmp.ReadXml(XmlReader.Create(new StringReader(doc.OuterXml)));
            if (tmp.Tables.Count == 0)
                tmp.ReadXml(XmlReader.Create(new StringReader(doc.InnerXml)));
            if (tmp.Tables.Count == 0)
                tmp.ReadXml(XmlReader.Create(new StringReader(doc.InnerText)));
            return tmp;
        }

        /// <summary>
        /// Turns each m:properties element of an Atom feed into an item element under an items
        /// root. Only properties with a single text value are kept, each named by its local name.
        /// </summary>
        private static XmlDocument SimplifyAtomXml(XmlDocument input)
        {
            var manager = new XmlNamespaceManager(input.NameTable);
            manager.AddNamespace("atom", "http://www.w3.org/2005/Atom");
            manager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

            var document = new XmlDocument();
            document.AppendChild(document.CreateElement("items"));

            foreach (XmlNode element in input.SelectNodes("//m:properties", manager))
            {
                var newElement = document.CreateElement("item");
                foreach (XmlNode node in element.ChildNodes)
                {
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
        /// Recursively copies text nodes and non-empty elements by local name, dropping attributes,
        /// namespaces, empty elements and all other node types.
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
            // Compares the qualified root name against feed, ignoring case.
            if (input.DocumentElement.Name.ToLower() == "feed")
            {
                return SimplifyAtomXml(input);
            }
            var document = new XmlDocument();
            // Only the children of the original root are copied, placed under a new DataSet root
            // that ReadXml treats as the DataSet element.
            document.AppendChild(document.CreateElement("DataSet"));
            SimplifyNodes(input.DocumentElement, document.DocumentElement);
            return document;
        }

        /// <summary>
        /// Only Password is encrypted, and only when the lookup yields a value; the Url stays
        /// readable.
        /// </summary>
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
    }
}
