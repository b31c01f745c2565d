/*
 * Stores a named dashboard group within a hub as a RavenDB document that carries authorization
 * rules and a unique constraint. UpdateAuthorizationPath and UpdateConstraints derive the
 * authorization path and the unique key from HubId, Id and Name, so the derived values are stale
 * until they are called again after those change. The JSON-ignored properties are rebuilt on every
 * read and never stored: they give the document permissions, the tags and the scripts that rebuild
 * explicit access entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Raven.Imports.Newtonsoft.Json;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core
{
	public class DashboardGroup : IAuthorizableEntity, ISecurableEntity, ICombinedConstraints
	{
		public enum Operation 
		{ 
			AccessDashboardGroup,  
			UpdateDashboardGroup,
			PublishDashboard,
			DeleteDashboardGroup,
			ReindexDashboards
		}

		public string Id { get; set; }
		[UniqueConstraint]
		public string UniqueId { get; set; }
		public string Name { get; set; }
		public string HubId { get; set; }
		public DateTime Created { get; set; }
		public DateTime Modified { get; set; }
		public int Index { get; set; }
		
		public string AuthorizationPath { get; set; }
		public void UpdateAuthorizationPath()
		{
			// For example, HubId "h1" and Id "dashboardgroup/5" give "/h1/dashboardgroup/5"; the
			// tag is cleared because groups are not grouped by tag.
			AuthorizationPath = "/" + HubId + "/" + Id;
			AuthorizationTag = null;
		}

		public string AuthorizationTag { get; set; }
		public AuthorizationEntry[] AuthorizationsAllowed { get; set; }

		public DashboardGroup()
		{
			// The trailing slash leaves the numeric part of the identifier for RavenDB to generate
			// when the document is first stored.
			Id = "dashboardgroup/";
			Created = DateTime.UtcNow;
			Modified = DateTime.UtcNow;
			SecurityGroups = new Dictionary<string, string>();
			AuthorizationsAllowed = new AuthorizationEntry[0];
		}

		[JsonIgnore]
		public DocumentAuthorization AuthorizationMap
		{
			get
			{
				// Every group allows access, update and reindex, and is tagged both with its own
				// Id and with its hub, each followed by a slash, so that grants made at either
				// level apply.
				return new DocumentAuthorization
				{
					Permissions =
					{
						new DocumentPermission { Allow = true, Operation = Operation.AccessDashboardGroup.ToAuthString() },
						new DocumentPermission { Allow = true, Operation = Operation.UpdateDashboardGroup.ToAuthString() },
						new DocumentPermission { Allow = true, Operation = Operation.ReindexDashboards.ToAuthString() }
					},
					Tags = new[] { this.Id + "/", this.HubId + "/" }.ToList()
				};
			}
		}

		[JsonIgnore]
		public IDictionary<System.Enum, OperationPermission[]> PermissionMap
		{
			get
			{
				// No role-based permissions exist for groups, so this always returns an empty map.
				return new Dictionary<System.Enum, OperationPermission[]>();
			}
		}

		[JsonIgnore]
		public string SystemPermissionsScript
		{
			get
			{
				// Drops every authorization entry except the explicitly granted ones, so
				// system-derived grants can be recomputed without duplicates.
				return "this.AuthorizationsAllowed = _.filter(this.AuthorizationsAllowed, function(a) { return a.GrantedBy == 'explicit'; });";
			}
		}

		[JsonIgnore]
		public Dictionary<System.Enum, string[]> ExplicitOperationScripts
		{
			get
			{
				// Granting access to a group also grants AccessDashboard on every path beneath the
				// group, which covers the dashboards it contains.
				return new Dictionary<System.Enum, string[]>
				{
					{ 
						Operation.AccessDashboardGroup, new []{ 
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id, 'Operation': 'AccessDashboardGroup', 'GrantedBy': 'explicit' }",
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id + '/*', 'Operation': 'AccessDashboard', 'GrantedBy': 'explicit' }" }
					}
				};
			}
		}

		public IDictionary<string, string> SecurityGroups { get; set; }

		public void UpdateConstraints()
		{
			// The key is unique per hub and name, so two hubs may each hold a group named "Sales"
			// ("h1:Sales" and "h2:Sales"), but one hub may not hold two.
			UniqueId = HubId + ":" + Name;
		}
	}
}
