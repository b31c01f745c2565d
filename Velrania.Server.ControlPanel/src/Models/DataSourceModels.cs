/*
 * Models that the control panel's data source pages bind to: a folder or connection tree, the
 * views inside one connection, and the breadcrumb listing. DataSourceContainer works out its
 * display label and style class from the free-form Type string. Both properties scan the
 * lower-cased Type for keywords in a fixed order, so the label and class of a container stay
 * paired. DataSourceView turns stored refresh times into display text, showing "Real-time" or "--"
 * in place of a timestamp where that applies.
 */
using System;
using System.Linq;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Models
{
    public class DataSourceContainer
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Returns "" for a folder, "Views" when Type is null or empty, and otherwise a label
        /// picked by the first keyword found in Type.
        /// </summary>
        public string Description
        {
            get
            {
                // This exact, case-sensitive match is tested before the null check, so a folder
                // never falls through to "Views".
                if (this.Type == "datacontainer/")
                    return "";

                var ret = "Views";
                if (String.IsNullOrEmpty(this.Type))
                    return ret;

                // First match wins, so keyword order decides overlapping types. "odata" contains
                // "data" and is tested earlier, and "ssas" comes before "sql". A Type that matches
                // no keyword keeps "Views".
                if (this.Type.ToLower().Contains("azure"))
                    ret = "SQL Azure Views";
                else if (this.Type.ToLower().Contains("ssas"))
                    ret = "SQL Server Analysis Services views";
                else if (this.Type.ToLower().Contains("odbc"))
                    ret = "ODBC views";
                else if (this.Type.ToLower().Contains("sharepoint"))
                    ret = "SharePoint lists";
                else if (this.Type.ToLower().Contains("skydrive"))
                    ret = "Excel documents";
                else if (this.Type.ToLower().Contains("sql"))
                    ret = "SQL Server views";
                else if (this.Type.ToLower().Contains("odata"))
                    ret = "OData web service";
                else if (this.Type.ToLower().Contains("data"))
                    ret = "Data views";
                else if (this.Type.ToLower().Contains("soap"))
                    ret = "XML web service";
                else if (this.Type.ToLower().Contains("oledb"))
                    ret = "OLE DB views";
                else if (this.Type.ToLower().Contains("filesystem"))
                    ret = "Excel documents";

                return ret;
            }
        }
        /// <summary>
        /// Style class for the container's icon, paired with Description: "folder" for the folder
        /// type, "generic" when Type is empty or unmatched.
        /// </summary>
        public string CssClass
        {
            get
            {
                if (this.Type == "datacontainer/")
                    return "folder";

                var ret = "generic";
                if (String.IsNullOrEmpty(this.Type))
                    return ret;

                // Uses the same keyword order as Description; "filesystem" shares the "data" class
                // even though its label differs.
                if (this.Type.ToLower().Contains("azure"))
                    ret = "azure";
                else if (this.Type.ToLower().Contains("ssas"))
                    ret = "ssas";
                else if (this.Type.ToLower().Contains("ssas"))
                    ret = "ssas";
                else if (this.Type.ToLower().Contains("odbc"))
                    ret = "odbc";
                else if (this.Type.ToLower().Contains("sharepoint"))
                    ret = "sharepoint";
                else if (this.Type.ToLower().Contains("skydrive"))
                    ret = "skydrive";
                else if (this.Type.ToLower().Contains("sql"))
                    ret = "sql";
                else if (this.Type.ToLower().Contains("odata"))
                    ret = "odata";
                else if (this.Type.ToLower().Contains("data"))
                    ret = "data";
                else if (this.Type.ToLower().Contains("soap"))
                    ret = "soap";
                else if (this.Type.ToLower().Contains("oledb"))
                    ret = "oledb";
                else if (this.Type.ToLower().Contains("filesystem"))
                    ret = "data";

                return ret;
            }
        }
        public string Type { get; set; }
        public int Depth { get; set; }
        public bool IsFolder { get; set; }
        public bool IsPersonalized { get; set; }
    }

    /// <summary>
    /// Model for one connection's view list; SupportsNewDataViews tells the page whether views can
    /// be added.
    /// </summary>
    public class DataSourceDataViewsModel
    {
        public DataSourceContainer Container { get; set; }
        public bool SupportsNewDataViews { get; set; }
        public DataSourceView[] Views { get; set; }
    }

    public class DataSourceView
    {
        public string Id { get; set; }
        public string DataConnectionId { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public string Guid { get; set; }
        public string CssClass { get; set; }
        public DateTime LastUpdate { get; set; }
        /// <summary>
        /// "Real-time" outranks any stored time, and DateTime.MinValue marks a view that was never
        /// refreshed.
        /// </summary>
        public string LastUpdateString
        {
            get
            {
                if (IsRealTime)
                    return "Real-time";
                else if (LastUpdate == DateTime.MinValue)
                    return "--";
                else
                {
                    // ToLocalTime treats an Unspecified kind as UTC, so stored times are expected
                    // in UTC; the text is long time, a comma, then short date, both in the current
                    // culture.
                    DateTime local = LastUpdate.ToLocalTime();
                    return local.ToLongTimeString() + ", " + local.ToShortDateString();
                }
            }
        }
        public DateTime? NextUpdate { get; set; }
        /// <summary>
        /// Same rules as LastUpdateString, but a null value also shows "--".
        /// </summary>
        public string NextUpdateString
        {
            get
            {
                if (IsRealTime)
                    return "Real-time";
                else if (!NextUpdate.HasValue || NextUpdate == DateTime.MinValue)
                    return "--";
                else
                {
                    DateTime local = NextUpdate.Value.ToLocalTime();
                    return local.ToLongTimeString() + ", " + local.ToShortDateString();
                }
            }
        }
        public string Status { get; set; }
        public string LastError { get; set; }
        public bool IsPersonalized { get; set; }
        public bool IsRealTime { get; set; }
    }

    /// <summary>
    /// Navigation model: Parent for the level above, Container for the current level, Containers
    /// for its children.
    /// </summary>
    public class DataSourceListing
    {
        public DataSourceContainer Parent { get; set; }

        public DataSourceContainer Container { get; set; }

        public DataSourceContainer[] Containers { get; set; }
    }
}
