/*
 * A serializable list of dashboards, each with an id attribute and guid, URI, title and name
 * elements for XML serialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Velrania.Rendering.Common
{
    [Serializable]
    public class DashboardManifest
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can add items straight away.
        /// </summary>
        public DashboardManifest()
        {
            Dashboards = new List<DashboardItem>();
        }

        public List<DashboardItem> Dashboards
        { 
            get; 
            set; 
        }
    }

    [Serializable]
    public class DashboardItem
    {
        /// <summary>
        /// Written as an XML attribute, while the other properties are child elements.
        /// </summary>
        [XmlAttribute]
        public string Id
        {
            get;
            set;
        }

        [XmlElement]
        public string Guid
        {
            get;
            set;
        }

        [XmlElement]
        public string Uri
        {
            get;
            set;
        }

        [XmlElement]
        public string Title
        {
            get;
            set;
        }

        [XmlElement]
        public string Name
        {
            get;
            set;
        }
    }

}
