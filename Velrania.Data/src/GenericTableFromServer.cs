/*
 * Describes a table named on a server, stored as a GenericTableFromServer element with TableName
 * and TableType attributes and an Attributes child. Unlike the spreadsheet table, it is written
 * even when its names are empty. Its empty RefreshData means GenericTableSerializer.RefreshData
 * gives back the same instance.
 */
namespace Velrania.Data
{
    using System.Collections.Generic;
    using System.Xml;
    using ComponentArt.Win.DataVisualization.Data;

    public class GenericTableFromServer : GenericTableFromIEnumerable, IDataRefreshable
    {
        public GenericTableFromServer()
        {

        }

        public string TableName { get; set; }
        public string TableType { get; set; }

        public override void Serialize(XmlElement parentNode)
        {
            XmlElement node = parentNode.OwnerDocument.CreateElement("GenericTableFromServer");
            parentNode.AppendChild(node);

            node.SetAttribute("Id", this.Id);
            node.SetAttribute("TableName", this.TableName);
            node.SetAttribute("TableType", this.TableType);

            XmlElement attributes = GenericTableSerializer.SerializeAttributes((Dictionary<string, object>)this.Attributes, parentNode.OwnerDocument.CreateElement("Attributes"));

            node.AppendChild(attributes);
        }

        public static GenericTableFromServer Deserialize(XmlElement node)
        {
            // Returning null for any other element name lets GenericTableSerializer.Deserialize
            // try the next table type.
            if (node.LocalName.ToString() != "GenericTableFromServer")
            {
                return null;
            }

            string id = node.GetAttribute("Id");
            string tableName = node.GetAttribute("TableName");
            // A missing attribute is read as an empty string, not null.
            string tableType = node.GetAttribute("TableType");

            GenericTableFromServer table = new GenericTableFromServer
            {
                Id = id,
                TableName = tableName,
                TableType = tableType,
            };

            XmlElement attributesNode = null;
            if (node.GetElementsByTagName("Attributes").Count > 0)
            {
                attributesNode = (XmlElement)node.GetElementsByTagName("Attributes")[0];
            }
            // Attribute values come back as strings whatever type they had when saved.
            table.Attributes = GenericTableSerializer.DeserializeAttributes(attributesNode);

            return table;
        }

        public void RefreshData()
        {
        }
    }
}
