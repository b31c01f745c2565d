/*
 * Contract for dashboards inside groups: create, load, update, move, reorder, hide and delete
 * them, and read their definitions and data sources. It also manages thumbnails by size, checks
 * and sets access, and resolves a dashboard from a guid, from a name within a group, or from a
 * hub, group and dashboard name path.
 */
using Velrania.Server.Core.Dto;
using System;
using System.Collections.Generic;
using System.IO;
namespace Velrania.Server.Core.Interfaces
{
    public interface IDashboardService
    {
        string ChangeIndex(string execid, string dashboardid, int index);
        object Create(string execid, string groupid, DashboardDto dashboard);
        string Delete(string execid, string dashboardid);
        /// <summary>
        /// Definition lookups take userid, where most other members take execid.
        /// </summary>
        object GetDashboardDefinition(string userid, string guid);
        object GetDashboardDefinition(string userid, string guid, DateTime since);
        IEnumerable<DashboardInfoDto> GetDashboardInfosInGroup(string execid, string groupid);
        IEnumerable<Dashboard> GetDashboardsInGroup(string userid, string groupid);
        object GetDataSources(string execid, string guid);
        object GetDataSources2(string execid, string guid);
        object GetThumbnail(string execid, string dashboardguid, string size);
        bool CheckAccess(string execid, string dashboardguid);
        object Load(string execid, string dashboardid);
        string Move(string execid, string dashboardid, string groupid, int index);
        string ResolveGuid(string execid, string guid);
        string ResolveGuidFromPath(string execid, string hubname, string groupname, string dashboardname);
        string ResolveName(string execid, string name, string groupid);
        string SetAccess(string execid, string dashboardid, string userorusergroupid, bool canaccess);
        /// <summary>
        /// Thumbnails are read and written per size string; the write takes the image data as a
        /// stream.
        /// </summary>
        string SetThumbnail(string execid, string dashboardguid, string size, Stream data);
        string SetHidden(string execid, string dashboardid, bool hidden = false);
        object Update(string execid, string dashboardid, DashboardDto update);
        string GenerateThumbnail(string execid, string dashboardid, string hubid);
        IEnumerable<string> GetNonCacheable(IEnumerable<string> dashboardids);
    }
}
