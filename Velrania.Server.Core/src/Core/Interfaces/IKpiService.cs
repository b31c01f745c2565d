/*
 * Handles KPIs within a hub: groups built from a DataConnectionDto, and KPIs inside those groups.
 * Groups and KPIs can each be browsed, loaded, updated, deleted and reordered by index. Each KPI
 * also keeps an ordered list of related dashboards that can be added to at an index, removed from
 * or replaced whole.
 */
using System.Collections.Generic;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Interfaces {
	public interface IKpiService {
		object AddRelatedDashboard(string execid, string groupid, string kpiid, string dashboardid, int index);
		object Browse(string execid, string hubid, string containerid, bool wait = false);
		object CreateGroup(string execid, string hubid, string datatype, DataConnectionDto connection);
		object CreateKpi(string execid, string hubid, KpiDto kpi);
		object DeleteGroup(string execid, string hubid, string groupid);
		object DeleteKpi(string execid, string hubid, KpiDto kpi);
		object GetGroupsInHub(string execid, string hubid);
		object GetKpis(string execid, string[] ids, bool toplevelonly = false);
		object GetKpisInGroups(string execid, string[] groupids);
		object GetRelatedDashboards(string execid, string groupid, string kpiid,bool wait=false);
		/// <summary>
		/// A KPI is addressed by both groupid and id, unlike LoadGroup, which needs only the id.
		/// </summary>
		object Load(string execid, string groupid, string id);
		object LoadGroup(string execid, string id);
		object RemoveRelatedDashboard(string execid, string groupid, string kpiid, string dashboardid);
		object ReorderGroup(string execid, string hubid, DataConnectionDto group, int index);
		object ReorderKpi(string execid, string hubid, KpiDto kpi, int index);
		object ReplaceRelatedDashboards(string execid, string groupid, string kpiid, IEnumerable<string> dashboardids);
		object UpdateGroup(string execid, string hubid, string groupid, DataConnectionDto update);
		object UpdateKpi(string execid, string hubid, KpiDto update);
	}
}
