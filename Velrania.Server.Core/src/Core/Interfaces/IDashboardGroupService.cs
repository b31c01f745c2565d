/*
 * Contract for dashboard groups within a hub: create, load, update and delete groups, reorder them
 * by index, list a hub's groups, resolve a group name within a hub, and grant or withdraw access
 * for a user or user group through canaccess.
 */
using Velrania.Server.Core.Dto;
using System.Collections.Generic;
namespace Velrania.Server.Core.Interfaces
{
    public interface IDashboardGroupService
    {
        string ChangeIndex(string execid, string groupid, int index);
        object Create(string execid, string hubid, DashboardGroupDto group);
        string Delete(string execid, string groupid);
        IEnumerable<DashboardGroupDto> GetGroupsInHub(string execid, string hubid, bool wait = false);
        object Load(string execid, string groupid);
        string ResolveName(string execid, string groupname, string hubid);
        string SetAccess(string execid, string dashboardgroupid, string userorusergroupid, bool canaccess);
        string Update(string execid, string groupid, DashboardGroupDto update);
    }
}
