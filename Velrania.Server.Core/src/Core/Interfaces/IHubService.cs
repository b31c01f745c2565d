/*
 * Manages hubs: creating a hub with an owner plus member and publisher limits, renaming and
 * deleting it, and adding or removing members. It also sets owners, publishers and per-user or
 * per-group activity access, and lists hubs and members with paging and an optional filter.
 */
using System.Collections.Generic;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Interfaces {
	public interface IHubService {

		string AddMembers(string execid, string hubid, string[] userids);
		/// <summary>
		/// AdjustLimits takes the same member and publisher limit pair that Create sets, as plain
		/// ints whose range the type does not fix.
		/// </summary>
		string AdjustLimits(string execid, string hubid, int memberlimit, int publisherlimit);
		object Create(string execid, string ownerid, HubDto hub, int memberlimit, int publisherlimit);
		string Delete(string execid, string hubid);
		object GetActivityAccessForGroups(string execid, string hubid, bool wait = false);
		object GetActivityAccessForUsers(string execid, string hubid, bool wait = false);
		IEnumerable<HubDto> GetHubs(string execid);
		IEnumerable<HubDto> GetHubs(string execid, bool withcounts);
		IEnumerable<HubDto> GetHubs(string execid, bool withcounts, int pagesize, int page);
		IEnumerable<HubDto> GetHubsForManifest(string execid);
		object GetMemberCount(string execid, string hubid, string filter = null);
		object GetMembers(string execid, string hubid, int pagesize, int page, string filter = null);
		object Load(string execid, string id);
		string RemoveMembers(string execid, string hubid, string[] userids);
		string Rename(string execid, string id, string name);
		string ResolveName(string execid, string name);
		string SetActivityAccess(string execid, string hubid, string userorusergroupid, Hub.ActivityAccess level);
		string SetOwner(string execid, string hubid, string userid, bool isowner);
		string SetPublisher(string execid, string hubid, string userid, bool ispublisher);
	}
}
