/*
 * Builds one searchable row per security group that is attached to a dashboard or dashboard group,
 * combining where the group is used with who belongs to it. The dashboard and dashboard-group maps
 * contribute the entity, role and hub with no users, while the security-group map contributes only
 * the users. The reduce merges these partial rows on SecurityGroupId, so each field is filled from
 * whichever side supplies it.
 */
using System.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
	[IndexOrTransformDepricated(28)]
	public class SecuritySearch : AbstractMultiMapIndexCreationTask<SecuritySearch.Result>
	{
		/// <summary>
		/// Every map and the reduce emit this same shape, so each must set every field, even to
		/// null.
		/// </summary>
		public class Result
		{
			public string EntityId { set; get; }
			public string EntityType { set; get; }
			public string Role { set; get; }
			public string SecurityGroupId { set; get; }
			public string HubId { set; get; }
			public string[] UserIds { set; get; }
		}

		public SecuritySearch()
		{
			// These strings are both the EntityType values and the id prefixes the security-group
			// map filters on.
			const string dashboard  = "dashboard";
			const string dashboardgroup = "dashboardgroup";

			// Emits one row per SecurityGroups entry, with the key as the role and the value as
			// the group id. The empty UserIds gives the reduce's SelectMany an array to flatten.
			AddMap<Dashboard>(dashboards => from d in dashboards from s in d.SecurityGroups select new Result
			{
				EntityId = d.Id,
				Role = s.Key,
				HubId = d.HubId,
				EntityType = dashboard,
				SecurityGroupId = s.Value,
				UserIds = new string[]{}
			});

			AddMap<DashboardGroup>(dashboardgroups => from d in dashboardgroups from s in d.SecurityGroups select new Result
			{
				EntityId = d.Id,
				Role = s.Key,
				HubId = d.HubId,
				EntityType = dashboardgroup,
				SecurityGroupId = s.Value,
				UserIds = new string[]{}
			});

			// Only groups owned by dashboards or dashboard groups pass. For example, an OwningId
			// of "dashboardgroup/7" matches the second prefix.
			AddMap<SecurityGroup>(securitygroups => from s in securitygroups
			                                        where s.OwningId.StartsWith(dashboard + "/") ||
			                                              s.OwningId.StartsWith(dashboardgroup + "/")
			                                        select new Result
			                                        {
			                                        	EntityId = null,
			                                        	Role = null,
			                                        	HubId = null,
			                                        	EntityType = null,
			                                        	SecurityGroupId = s.Id,
			                                        	UserIds = s.UserIds.ToArray()
					                            	});

			// Within each group, the entity fields come from the first row where they are
			// non-null, and UserIds concatenates every row's users.
			Reduce = results => from r in results
								group r by r.SecurityGroupId
								into g
								select new Result
								{
									EntityId = g.FirstOrDefault(x => x.EntityId != null).EntityId,
									Role = g.FirstOrDefault(x => x.Role != null).Role,
									HubId = g.FirstOrDefault(x => x.HubId != null).HubId,
									EntityType = g.FirstOrDefault(x => x.EntityType != null).EntityType,
									SecurityGroupId = g.Key,
									UserIds = g.SelectMany(x => x.UserIds).ToArray()
								};

			// These fields are the ones permission queries filter on.
			Index(x => x.HubId, FieldIndexing.Default);
			Index(x => x.UserIds, FieldIndexing.Default);
			Index(x => x.Role, FieldIndexing.Default);

		}
	}
}
