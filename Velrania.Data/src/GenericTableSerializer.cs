/*
 * Serves as the shared entry point for reading tables from XML and refreshing them. Deserialize
 * tries each table type's Deserialize in turn: simulated, then spreadsheet, then server. Each
 * returns null for element names it does not own, and the first non-null result wins.
 * SerializeAttributes and DeserializeAttributes map a dictionary to Entry elements, each with a
 * Key attribute and the value as text. RefreshData resolves spreadsheet tables from a preloaded
 * collection per file and lets other tables refresh themselves.
 */
namespace Velrania.Data
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Xml;
    using ComponentArt.Win.DataVisualization.Data;

    public static class GenericTableSerializer
    {
        public static GenericTable Deserialize(XmlElement tableNode)
        {
            GenericTable result = null;

            if (tableNode == null)
            {
                return null;
            }

            result = SimulatedGenericTable.Deserialize(tableNode);
            if (result != null)
            {
                return result;
            }

            result = GenericTableFromExcel.Deserialize(tableNode);
            if (result != null)
            {
                return result;
            }

            result = GenericTableFromServer.Deserialize(tableNode);
            if (result != null)
            {
                return result;
            }

            return null;
        }

        public static XmlElement SerializeAttributes(Dictionary<string, object> dict, XmlElement element)
        {
            foreach (var kvp in dict)
            {
                var eAtt = element.OwnerDocument.CreateElement("Entry");
                // Values are stored through ToString, so their type is lost; a value of 3.5 is
                // read back as the string "3.5".
                eAtt.InnerText = kvp.Value.ToString();
                eAtt.SetAttribute("Key", kvp.Key.ToString());
                element.AppendChild(eAtt);
            }
            return element;
        }

        public static Dictionary<string, object> DeserializeAttributes(XmlElement element)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            if (element == null)
            {
                return dict;
            }

            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement)
                {
                    // Only element children are read, so text and comment nodes are skipped. An
                    // Entry without Key gets an empty-string key, and a repeated key makes
                    // Dictionary.Add throw ArgumentException.
                    dict.Add(((XmlElement)node).GetAttribute("Key"), ((XmlElement)node).InnerText);
                }
            }

            return dict;
        }

        public static GenericTable RefreshData(IDataRefreshable table, object dataRefreshContext, int maxRows)
        {
            if (table == null)
            {
                return null;
            }

            GenericTableFromExcel excelTable = table as GenericTableFromExcel;
            if (excelTable != null)
            {
                // Refreshing an Excel table just requires that the original excel file (which may have been 
                // updated since the last load of the dashboard) be reopened and table served up again
                var dict = dataRefreshContext as Dictionary<string, Collection<GenericTable>>;
                if (dict == null)
                {
                    // A context of any other type gives null and no refresh.
                    return null;
                }

                Collection<GenericTable> tables = null;
                dict.TryGetValue(excelTable.ExcelFilePath, out tables);

                // If the file path is not in the dictionary, this block is skipped. The
                // spreadsheet table then falls through to its own RefreshData and is returned
                // unchanged.
                if (tables != null)
                {
                    foreach (var t in tables)
                    {
                        // Sheet names are matched with case-sensitive string equality.
                        if (t.Id == excelTable.SheetName)
                        {
                            return t;
                        }
                    }
                    // Could not find an excel worksheet by this name:
                    return null;
                }
            }

            table.RefreshData();
            // The same object is returned. The result is null if the refreshable object is not a
            // GenericTable.
            return table as GenericTable;
        }
    }
}
