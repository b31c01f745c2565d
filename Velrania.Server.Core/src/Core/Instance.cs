/*
 * Models the server installation as one authorizable document: its settings, backup settings,
 * licence string, script runtime and the lists of deleted users and supported data sources. The
 * constructor gives each new instance a fresh Id and empty collections, so a stored document
 * starts with no null lists. The security members marked JsonIgnore are rebuilt on every read and
 * never stored. They are a patch script that rewrites AuthorizationsAllowed, an empty map of
 * explicit-grant scripts, the document's allowed operations, and a role permission map gathered
 * over every entity type. UpdateAuthorizationPath pins the instance to '/', the root every script
 * path extends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Raven.Bundles.Authorization.Model;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core
{
    public class Instance : IAuthorizableEntity
    {
        public bool IsPremesis { get; set; }
        public bool IsSeeded { get; set; }

        public BackupSettings BackupSettings { get; set; }

        public JsRuntime JsRuntime { get; set; }

        public IDictionary<string, string> Settings { get; set; }

        public IList<string> DeletedUsers { get; set; }

        public IList<string> SupportedDataSources { get; set; }

        public string License { get; set; }

        /// <summary>
        /// Id comes from ToHexatridecimalString over a new Guid, so every constructed Instance gets
        /// its own Id. JsRuntime and License stay null until set.
        /// </summary>
        public Instance()
        {
            Id = StringExtensions.ToHexatridecimalString(Guid.NewGuid());

            Settings = new Dictionary<string, string>();

            DeletedUsers = new List<string>();

            SupportedDataSources = new List<string>();

            SecurityGroups = new Dictionary<string, string>();

            // Backups start disabled and with no directory; only the schedule gets a default
            // string.
            BackupSettings = new BackupSettings()
            {
                Directory = null,
                Enabled = false,
                Schedule = "0 0 * * *"
            };

            // An empty array rather than null, so code and scripts that filter or append grants
            // work on a new instance.
            AuthorizationsAllowed = new AuthorizationEntry[0];
        }

        #region security
        /// <summary>
        /// Each value is allowed in AuthorizationMap through ToAuthString. Adding a value here
        /// grants nothing until a matching DocumentPermission is added there too.
        /// </summary>
        public enum Operation
        {
            AccessInstance,
            CrudUser,
            CrudHub,
            ManageInstance
        }
        /// <summary>
        /// Supplies the Role type argument for the GetPermissionsFor calls in PermissionMap.
        /// </summary>
        public enum Role
        {
            InstanceAdmin,
            InstanceUser
        }

        public string Id { get; set; }

        public string AuthorizationPath { get; set; }

        public string AuthorizationTag { get; set; }

        /// <summary>
        /// The instance always sits at the root '/', the prefix every path in
        /// SystemPermissionsScript starts from. AuthorizationTag is left untouched.
        /// </summary>
        public void UpdateAuthorizationPath()
        {
            AuthorizationPath = "/";
        }

        /// <summary>
        /// JavaScript run against the stored document. It first keeps only entries whose GrantedBy
        /// is 'explicit', dropping every earlier 'system' grant, and then pushes the full system
        /// set. Running it twice therefore leaves one copy of each system entry, not two. Every
        /// system grant goes to the operator 'user/1', on paths built from '*' segments under
        /// '/user' and '/hub' rather than concrete ids.
        /// </summary>
        [JsonIgnore]
        public string SystemPermissionsScript
        {
            get
            {
                return @"this.AuthorizationsAllowed = _.filter(this.AuthorizationsAllowed, function(a) { return a.GrantedBy == 'explicit'; });

                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/', 'Operation': 'ManageInstance', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/user/*', 'Operation': 'AccessUser', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/user/*', 'Operation': 'ManageUser', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'ManageHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'AccessHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'PublishHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'ReadActivity', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'ManageActivity', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/usergroup/*', 'Operation': 'AccessUserGroup', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/usergroup/*', 'Operation': 'ManageUserGroup', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*', 'Operation': 'AccessDashboardGroup', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*', 'Operation': 'ManageDashboardGroup', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*/*', 'Operation': 'AccessDashboard', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*/*', 'Operation': 'ManageDashboard', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/datacontainer/*', 'Operation': 'AccessDataContainer', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/datacontainer/*', 'Operation': 'ManageDataContainer', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*', 'Operation': 'AccessDataConnection', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*', 'Operation': 'ManageDataConnection', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/dataview/*', 'Operation': 'AccessDataView', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/dataview/*', 'Operation': 'ManageDataView', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/kpi/*', 'Operation': 'AccessKpi', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/kpi/*', 'Operation': 'ManageKpi', 'GrantedBy': 'system' });

                        ";
            }
        }

        /// <summary>
        /// Returns a new, empty map on each get, so no instance operation has an explicit-grant
        /// template, unlike Hub, which supplies ReadActivity and ManageActivity.
        /// </summary>
        [JsonIgnore]
        public Dictionary<Enum, string[]> ExplicitOperationScripts
        {
            get
            {
                return new Dictionary<Enum, string[]>
                {

                };
            }
        }

        /// <summary>
        /// Grant entries stored with the document. The system script rewrites this array and keeps
        /// only entries marked 'explicit' from before.
        /// </summary>
        public AuthorizationEntry[] AuthorizationsAllowed { get; set; }

        /// <summary>
        /// Built fresh on each get, allowing the four Operation values by their ToAuthString form.
        /// The nested Permissions initializer adds to the collection the new DocumentAuthorization
        /// already holds instead of assigning one.
        /// </summary>
        [JsonIgnore]
        public DocumentAuthorization AuthorizationMap
        {
            get
            {
                return new DocumentAuthorization()
                {
                    Permissions =
                    {
                        new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.AccessInstance.ToAuthString()
                        },
						
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.CrudUser.ToAuthString()
                        },

                        new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.CrudHub.ToAuthString()
                        },
						
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.ManageInstance.ToAuthString()
                        }
                    }
                };
            }
        }
        /// <summary>
        /// Concatenates the GetPermissionsFor results for Instance roles against each entity type
        /// and passes the combined sequence to ReduceSet. A new entity type needs its own Concat
        /// line here to be included.
        /// </summary>
        [JsonIgnore]
        public IDictionary<Enum, OperationPermission[]> PermissionMap
        {
            get
            {
                var map = this.GetPermissionsFor<Instance, Role, Instance>()
                            .Concat(this.GetPermissionsFor<Instance, Role, Hub>())
                            .Concat(this.GetPermissionsFor<Instance, Role, DashboardGroup>())
                            .Concat(this.GetPermissionsFor<Instance, Role, Dashboard>())
                            .Concat(this.GetPermissionsFor<Instance, Role, User>())
                            .Concat(this.GetPermissionsFor<Instance, Role, UserGroup>())
                            .Concat(this.GetPermissionsFor<Instance, Role, Data.DataConnection>())
                            .Concat(this.GetPermissionsFor<Instance, Role, Data.DataContainer>());

                return map.ReduceSet();
            }
        }
        #endregion

        /// <summary>
        /// Starts empty in the constructor; the instance script never reads it, unlike the hub
        /// script.
        /// </summary>
        public IDictionary<string, string> SecurityGroups { get; set; }
    }
}
