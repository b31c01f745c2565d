/*
 * Converts a data source description to and from an XML element, and into a flat dictionary.
 * Serialize and Deserialize mirror each other: the element name carries the source type,
 * attributes carry the scalar fields, and child Parameter elements carry one entry per parameter.
 * The Original* fields are written and read only for Disconnected sources. Both GetAttributeValue
 * overloads return a fallback when an attribute is absent, and that fallback gives optional fields
 * their defaults on the way back in.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;

using Velrania.Data;

namespace Velrania.Rendering.Viewer
{
    public class DataSource
    {
        public string Name { get; set; }
        public int WorksheetIndex { get; set; }
        public DataSourceType SourceType { get; set; }
        public string SourceGuid { get; set; }
        public string OriginalPath { get; set; }
        public string OriginalWorksheet { get; set; }
        public string OriginalUser { get; set; }
        public string ServerGuid { get; set; }
        public string ServerUri { get; set; }

        public IDictionary<string, object> Parameters { get; set; }

        /// <summary>
        /// Fields holding null are not written, because SetAttributeValue with a null value removes
        /// the attribute, so null fields leave no trace in the XML.
        /// </summary>
        public static XElement Serialize(DataSource source)
        {
            var element = new XElement(source.SourceType.ToString());
            element.SetAttributeValue("Guid", source.SourceGuid);
            element.SetAttributeValue("Name", source.Name);
            element.SetAttributeValue("WorksheetIndex", source.WorksheetIndex);

            if (source.SourceType == DataSourceType.Disconnected)
            {
                element.SetAttributeValue("OriginalPath", source.OriginalPath);
                element.SetAttributeValue("OriginalWorksheet", source.OriginalWorksheet);
                element.SetAttributeValue("OriginalUser", source.OriginalUser);
            }

            element.SetAttributeValue("ServerGuid", source.ServerGuid);
            element.SetAttributeValue("ServerUri", source.ServerUri);
            
            if (source.Parameters != null)
            {
                foreach (var key in source.Parameters.Keys)
                {
                    // Only entries whose value is itself a string-keyed dictionary become
                    // Parameter elements, and other values are skipped. Such a dictionary must
                    // hold name, type and default keys, or the indexer throws.
                    var param = source.Parameters[key] as IDictionary<string, object>;
                    if (param != null)
                    {
                        var parameter = new XElement("Parameter");
                        element.Add(parameter);
                        parameter.SetAttributeValue("Name", param["name"]);
                        parameter.SetAttributeValue("Type", param["type"]);
                        parameter.SetAttributeValue("Default", param["default"]);
                    }
                }
            }

            return element;
        }
      

        public static DataSource Deserialize(XElement element)
        {
            var source = new DataSource();

            // The element name is the source type.
            var name = element.Name.LocalName;
            // Enum.Parse throws if the element name matches no DataSourceType member, so only
            // element names that match the enum are accepted.
            source.SourceType = (DataSourceType)Enum.Parse(typeof(DataSourceType), name);

            // Gets the source GUID, or if null uses the value of the node.
            source.SourceGuid = GetAttributeValue(element, "Guid", null);
            if (source.SourceGuid == null)
            {
                // element.Value is the concatenated text of the element and its descendants, so a
                // GUID written as element content rather than as an attribute is still picked up.
                source.SourceGuid = element.Value;
            }

            // Gets the name and worksheet values.
            int worksheetIndex = 0;
            source.Name = GetAttributeValue(element, "Name");
            var worksheetStr = GetAttributeValue(element, "WorksheetIndex", "0");
            // A missing or non-numeric WorksheetIndex leaves worksheetIndex at 0, because TryParse
            // sets its out value to 0 on failure; for example "abc" yields 0.
            int.TryParse(worksheetStr, out worksheetIndex);
            source.WorksheetIndex = worksheetIndex;

            if (source.SourceType == DataSourceType.Disconnected)
            {
                source.OriginalPath = GetAttributeValue(element, "OriginalPath");
                source.OriginalWorksheet = GetAttributeValue(element, "OriginalWorksheet");
                source.OriginalUser = GetAttributeValue(element, "OriginalUser");
            }

            // Unlike the other fields, these fall back to an empty string, so a source serialized
            // with a null ServerGuid comes back with "" rather than null.
            source.ServerGuid = GetAttributeValue(element, "ServerGuid", string.Empty);
            source.ServerUri = GetAttributeValue(element, "ServerUri", string.Empty);

            // Descendants also finds Parameter elements nested below direct children. With none
            // found, Parameters stays null, so an empty parameter map written by Serialize comes
            // back as null.
            var parameters = element.Descendants("Parameter");
            if (parameters != null && parameters.Count() > 0)
            {
                source.Parameters = new Dictionary<string, object>();
                foreach (var param in parameters)
                {
                    var o = new Dictionary<string, object>();
                    o["name"] = GetAttributeValue(param, "Name");
                    o["type"] = GetAttributeValue(param, "Type");
                    o["default"] = GetAttributeValue(param, "Default");
                    // Values read back are all strings or null, whatever types were serialized. A
                    // repeated name overwrites the earlier entry, and a Parameter with no Name
                    // attribute gives a null key, which the Dictionary rejects with an exception.
                    source.Parameters[(string)o["name"]] = o;
                }
            }
            return source;
        }

        /// <summary>
        /// Get an attribute value from the specified element. 
        /// </summary>
        private static string GetAttributeValue(XElement element, XName attributeName)
        {
            return GetAttributeValue(element, attributeName, (string)null);
        }

        /// <summary>
        /// Get anattribute value from the specified element.
        /// </summary>
        private static string GetAttributeValue(XElement element, XName attributeName, string fallbackValue)
        {
            var attribute = element.Attribute(attributeName);
            if (attribute == null)
            {
                return fallbackValue;
            }

            return attribute.Value;
        }

        /// <summary>
        /// Produces a flat map with lowercase keys. Here type holds the enum value itself rather
        /// than its name, and Name and WorksheetIndex are not included. The parameters entry is
        /// added only when Parameters is set, and it is the same dictionary instance, so changes
        /// made through either reference show in both.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var dict = new Dictionary<string, object>();
            dict.Add("type", this.SourceType);
            dict.Add("guid", this.SourceGuid);
            dict.Add("path", this.OriginalPath);
            dict.Add("sheet", this.OriginalWorksheet);
            dict.Add("user", this.OriginalUser);
            dict.Add("server", this.ServerGuid);
            dict.Add("serveruri", this.ServerUri);

            if (Parameters != null)
            {
                dict.Add("parameters", Parameters);
            }

            return dict;
        }
    }
}
