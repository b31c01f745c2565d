/*
 * Describes a table backed by one worksheet of a spreadsheet file, known by its file path and
 * sheet name. Serialize writes a GenericTableFromExcel element holding Id, an optional time unit,
 * FilePath, Sheet and an Attributes child. Deserialize reads the same names back. RefreshData does
 * nothing here; GenericTableSerializer.RefreshData handles this type by looking the sheet up in a
 * context dictionary instead.
 */
namespace Velrania.Data
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;

    public class GenericTableFromExcel : GenericTableFromIEnumerable, IDataRefreshable
    {
        public GenericTableFromExcel()
        {
        }

        public string ExcelFilePath { get; set; }

        public string SheetName { get; set; }

        public override void Serialize(XmlElement parentNode)
        {
            // Without both a path and a sheet name nothing is written, so the table is left out of
            // the saved XML.
            if (string.IsNullOrEmpty(this.ExcelFilePath) || string.IsNullOrEmpty(this.SheetName))
            {
                return;
            }

            XmlElement node = parentNode.OwnerDocument.CreateElement("GenericTableFromExcel");
            parentNode.AppendChild(node);

            node.SetAttribute("Id", this.Id);

            try
            {
                // The default time unit is not written, and Deserialize leaves the default in
                // place when the attribute is missing. Any exception from reading or writing the
                // time unit is swallowed, so the element is still written without it.
                if (this.InputDataTimeUnit != default(TimeUnit))
                {
                    node.SetAttribute("InputDataTimeUnit", this.InputDataTimeUnit.ToString());
                }
            }
            catch
            {
            }

            node.SetAttribute("FilePath", this.ExcelFilePath);
            node.SetAttribute("Sheet", this.SheetName);
            // Attribute values are stored as text, so they come back as strings whatever their
            // original type was.
            XmlElement attributes = GenericTableSerializer.SerializeAttributes((Dictionary<string, object>)this.Attributes, parentNode.OwnerDocument.CreateElement("Attributes"));

            node.AppendChild(attributes);
        }

        public static GenericTableFromExcel Deserialize(XmlElement node)
        {
            // Returning null for any other element name lets GenericTableSerializer.Deserialize
            // try the next table type.
            if (node.LocalName.ToString() != "GenericTableFromExcel")
            {
                return null;
            }

            string id = node.GetAttribute("Id");
            string filePath = node.GetAttribute("FilePath");
            string sheetName = node.GetAttribute("Sheet");

            GenericTableFromExcel table = new GenericTableFromExcel
            {
                Id = id,
                ExcelFilePath = filePath,
                SheetName = sheetName,
            };

            string inputDataTimeUnit = node.GetAttribute("InputDataTimeUnit");
            if (!string.IsNullOrEmpty(inputDataTimeUnit))
            {
                // Enum.Parse throws if the stored name is not a TimeUnit member.
                table.InputDataTimeUnit = (TimeUnit)Enum.Parse(typeof(TimeUnit), inputDataTimeUnit);
            }

            XmlElement attributesNode = null;
            // GetElementsByTagName searches all descendants and the first match is used. With no
            // match, DeserializeAttributes gets null and returns an empty dictionary.
            if (node.GetElementsByTagName("Attributes").Count > 0)
            {
                attributesNode = (XmlElement)node.GetElementsByTagName("Attributes")[0];
            }

            table.Attributes = GenericTableSerializer.DeserializeAttributes(attributesNode);
            return table;
        }

        public void RefreshData()
        {

        }
    }
}
