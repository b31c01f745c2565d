/*
 * Regular expression patterns used by RegularExpression attributes on request fields, each
 * checking an identifier of the form prefix/number.
 */
namespace Velrania.Shared.Models
{
    /// <summary>
    /// Every pattern is anchored with ^ and $, so "kpi/12" passes but "kpi/12/x" and "KPI/12" fail;
    /// the hub pattern also accepts a bare number such as "3".
    /// </summary>
    public class ValidationPatterns
    {
        // Assets
        public const string ASSET_ID_PATTERN = "^asset/\\d+$";

        // Hubs
        public const string HUB_ID_PATTERN = "^(hub/)?\\d+$";

        // KPIs
        public const string KPI_ID_PATTERN = "^kpi/\\d+$";

        // Activity
        public const string ACTIVITY_ID_PATTERN = "^activity/\\d+$";

        // DataBrowsing
        public const string DATACONNECTION_ID_PATTERN = "^dataconnection/\\d+$";
        public const string DATACONTAINER_ID_PATTERN = "^datacontainer/\\d+$";
        /// <summary>
        /// Accepts a container or connection id, or a data view id followed by a colon and at least
        /// one character, as in "dataview/7:sales".
        /// </summary>
        public const string DATABROWSEREQUEST_PARENT_ID_PATTERN = "^(datacontainer/\\d+|dataconnection/\\d+|dataview/\\d+:.+)$";
        public const string ASSETCONTAINER_ID_PATTERN = "^assetcontainer/\\d+$";

        // Generic
        public const string NUMERIC_PATTERN = "^\\d+$";

        // DashboardGroups
        public const string DASHBOARDGROUP_ID_PATTERN = "^dashboardgroup/\\d+$";

        // Theme
        public const string COLOR_PATTERN = "^#(?:[0-9a-fA-F]{3}){1,2}$";
    }
}
