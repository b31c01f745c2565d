/*
 * Stores a named data connection within a hub as a RavenDB document holding its data type,
 * connection properties and authorization data. UpdateAuthorizationPath and UpdateConstraints
 * derive the authorization path, the tag and the unique key from HubId, Id, ContainerId, IsKpi and
 * Name, so they must be called again whenever those change. The JSON-ignored members are computed
 * on each read: document permissions and tags, the role-based permission map, and scripts that
 * rebuild explicit grants. In this class Test, Encrypt and Decrypt do nothing.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Raven.Imports.Newtonsoft.Json;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Data
{
	public class DataConnection : IAuthorizableEntity, ICombinedConstraints, ISecurableEntity
	{
		/// <summary>
		/// Returns null here; only an override gives a test result.
		/// </summary>
		public virtual object Test()
		{
			return null;
		}

		public enum Operation
		{
			AccessDataConnection,
			ModifyDataConnection
		}

		public enum Role
		{
			Viewer,
			Admin
		}

		public bool IsPersonalized
		{
			get
			{
				// True only when the "IsPersonalized" entry holds "true" in any letter case; a
				// missing map, a missing key or any other value gives false.
				return this.Properties != null &&
					   this.Properties.ContainsKey("IsPersonalized") &&
					   !string.IsNullOrEmpty(this.Properties["IsPersonalized"]) &&
					   this.Properties["IsPersonalized"].ToLower() == "true";
			}
		}

		public string DataType { get; set; }
		public IDictionary<string, string> Properties { get; set; }

		public string Id { get; set; }
		[UniqueConstraint]
		public string UniqueId { get; set; }
		public string Name { get; set; }
		public string HubId { get; set; }

		public string ContainerId { get; set; }
		public bool IsKpi { get; set; }
		public int Index { get; set; }
		public string Culture { get; set; }
		public IDictionary<string, string> SecurityGroups { get; set; }

		public string AuthorizationPath { get; set; }
		public void UpdateAuthorizationPath()
		{
			AuthorizationPath = "/" + HubId + "/" + Id;
			// With ContainerId "c1", a KPI connection gets the tag "c1:kpi" and any other
			// connection gets "c1:".
			AuthorizationTag = ContainerId + ":" + (IsKpi ? "kpi" : null);
		}

		public void UpdateConstraints()
		{
			// With IsKpi set, HubId "h1", no ContainerId and Name "Sales", the key is
			// "kpigroup:h1::Sales", so KPI and plain connections with the same name and container
			// never collide.
			UniqueId = (IsKpi ? "kpigroup:" : "") + HubId + ":" + (ContainerId ?? "") + ":" + Name;
		}

		public string AuthorizationTag { get; set; }
		public AuthorizationEntry[] AuthorizationsAllowed { get; set; }

        [JsonIgnore]
		public string SystemPermissionsScript
		{
			get
			{
				// Keeps only explicitly granted entries, so derived grants can be rebuilt without
				// duplicates.
				return "this.AuthorizationsAllowed = _.filter(this.AuthorizationsAllowed, function(a) { return a.GrantedBy == 'explicit'; })";
			}
		}

        [JsonIgnore]
		public Dictionary<System.Enum, string[]> ExplicitOperationScripts
		{
			get
			{
				// Access to a connection also grants access to its data views and KPIs beneath it,
				// and modifying it grants managing them.
				return new Dictionary<System.Enum, string[]>
				{
					{ 
						Operation.AccessDataConnection, new []{ 
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id, 'Operation': 'AccessDataConnection', 'GrantedBy': 'explicit' }",
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id + '/dataview/*', 'Operation': 'AccessDataView', 'GrantedBy': 'explicit' }",
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id + '/kpi/*', 'Operation': 'AccessKpi', 'GrantedBy': 'explicit' }" }
					},

					{ 
						Operation.ModifyDataConnection, new []{
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id, 'Operation': 'ManageDataConnection', 'GrantedBy': 'explicit' }",
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id + '/dataview/*', 'Operation': 'ManageDataView', 'GrantedBy': 'explicit' }",
							"{ 'Operator': operator, 'Path': '/' + hubid + '/' + __document_id + '/kpi/*', 'Operation': 'ManageKpi', 'GrantedBy': 'explicit' }" }
					}
				};
			}
		}

        [JsonIgnore]
		public DocumentAuthorization AuthorizationMap
		{
			get
			{
				// Tagged with its own Id and with its hub, each followed by a slash, so that
				// grants at either level apply.
				return new DocumentAuthorization
				{
					Permissions =
					{
						new DocumentPermission { Allow = true, Operation = Operation.AccessDataConnection.ToAuthString() },
						new DocumentPermission { Allow = true, Operation = Operation.ModifyDataConnection.ToAuthString() }
					},
					Tags = { this.Id + "/", this.HubId + "/" }
				};
			}
		}

		[JsonIgnore]
		public IDictionary<System.Enum, OperationPermission[]> PermissionMap
		{
			get
			{
				// Built from the Role enum for this connection, then reduced, on every read.
				var permissions = Authorization.GetPermissionsFor<DataConnection, DataConnection.Role, DataConnection>(this);
				return Authorization.ReduceSet(permissions);
			}
		}

		
		public DataConnection()
		{
			// The trailing slash leaves the numeric part of the identifier for RavenDB to generate
			// on the first store.
			Id = "dataconnection/";
			SecurityGroups = new Dictionary<string, string>();
			AuthorizationsAllowed = new AuthorizationEntry[0];
		}

		/// <summary>
		/// These do nothing here, so Properties stay exactly as given unless a subclass overrides
		/// them.
		/// </summary>
		public virtual void Encrypt(string key) { }
		public virtual void Decrypt(string key) { }
	}
}
