/*
 * Models for the permission editor. They list the dashboards, data sources, KPI groups and hubs
 * whose access can be set, the users and groups with their current access, and the paged user and
 * group results.
 */
using System.Collections;
using System.Collections.Generic;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Models
{
    /// <summary>
    /// One row that may be a single dashboard or a group of them; IsDashboardGroup tells them
    /// apart.
    /// </summary>
    public class DashboardOrDashboardGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDashboardGroup { get; set; }
    }

    public class PermissionModel
	{
        public DashboardOrDashboardGroup[] DashboardsAndDashboardGroups { get; set; }

        public DataSourceContainer[] FoldersAndDataSources { get; set; }

        public IEnumerable<DataConnectionDto> KPIGroups { get; set; }

        public IEnumerable<MyHubDto> Activity { get; set; }

        public PermissionUser[] Users { get; set; }

        public PermissionGroup[] UserGroups { get; set; }

        public int PageSize { get; set; }
    }

    /// <summary>
    /// One page of users together with the total page count, for paging.
    /// </summary>
    public class PermissionUsersInfo
    {
        public IEnumerable<PermissionUser> Users { get; set; }
        public int PageCount { get; set; }
    }

    public class PermissionUserGroupsInfo
    {
        public IEnumerable<PermissionGroup> UserGroups { get; set; }
        public int PageCount { get; set; }
    }
}
