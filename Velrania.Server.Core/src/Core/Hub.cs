/*
 * Models a hub: a uniquely named group with member and publisher limits, a member list and an
 * authorization path derived from its Id. The role names Owner, Publisher and Member double as the
 * keys SecurityGroups must hold, because the system permission script reads each role's operator
 * from that map. The script discards earlier system grants, keeps explicit ones and re-adds grants
 * rooted at '/' plus the document id. ExplicitOperationScripts supplies the templates for explicit
 * ReadActivity and ManageActivity grants that survive that rewrite. AuthorizationMap and
 * PermissionMap are rebuilt on each read and kept out of the stored document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Raven.Bundles.Authorization.Model;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core
{
    public class Hub : IAuthorizableEntity
    {
        public string Id { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Both limits are plain data here and start at 0; nothing in this class compares Members
        /// against them.
        /// </summary>
        public int MemberLimit { get; set; }
        public int PublisherLimit { get; set; }
        /// <summary>
        /// Each Member carries its own IsPublisher and IsOwner flags; the list starts empty.
        /// </summary>
        public IList<Member> Members { get; set; }
        public DateTime Modified { get; set; }

        /// <summary>
        /// Marks Name for the RavenDB Unique Constraints bundle, so storing a second hub with an
        /// equal name is refused.
        /// </summary>
        [UniqueConstraint]
        public string Name { get; set; }

        public string AuthorizationPath { get; set; }
        /// <summary>
        /// Must run after Id holds its final value. With the constructor's 'hub/' the path would be
        /// '/hub/', while Id 'hub/42' gives '/hub/42', the same '/' + __document_id prefix the
        /// system script uses. It also copies Name into AuthorizationTag, so it needs calling again
        /// after a rename.
        /// </summary>
        public void UpdateAuthorizationPath()
        {
            this.AuthorizationPath = "/" + this.Id;
            this.AuthorizationTag = this.Name;
        }

        public AuthorizationEntry[] AuthorizationsAllowed { get; set; }
        public string AuthorizationTag { get; set; }

        public Hub()
        {
            // An Id ending in '/' follows the RavenDB convention that asks the store to complete
            // it with a generated identity.
            Id = "hub/";
            // Two separate UtcNow reads, so Created and Modified can differ by a few ticks on a
            // new hub.
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
            Members = new List<Member>();
            // Starts empty; the system script expects Owner, Publisher and Member keys to be
            // filled before it runs.
            SecurityGroups = new Dictionary<string, string>(); ;
            AuthorizationsAllowed = new AuthorizationEntry[0];
        }

        #region security
        /// <summary>
        /// Every value is allowed in AuthorizationMap. ReadActivity and ManageActivity also have
        /// explicit-grant templates in ExplicitOperationScripts.
        /// </summary>
        public enum Operation
        {
            AccessHub,
            ManageMembers,
            CrudDashboardGroup,
            CrudUserGroup,
            CrudDataSourceContainer,
            ReindexDashboardGroups,
            ManageActivity,
            ReadActivity
        }
        /// <summary>
        /// These names match the keys the system script reads, such as this.SecurityGroups.Owner,
        /// and supply the Role type argument in PermissionMap.
        /// </summary>
        public enum Role
        {
            Member,
            Publisher,
            Owner
        }

        public enum ActivityAccess
        {
            Full,
            Read,
            None
        }

        [JsonIgnore]
        public string SystemPermissionsScript
        {
            get
            {
                return @"this.AuthorizationsAllowed = _.filter(this.AuthorizationsAllowed, function(a){ return a.GrantedBy == 'explicit'; });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'ManageHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'AccessHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'PublishHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'ReadActivity', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'ManageActivity', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/usergroup/*', 'Operation': 'ManageUserGroup', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*', 'Operation': 'AccessDashboardGroup', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*', 'Operation': 'ManageDashboardGroup', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*/*', 'Operation': 'AccessDashboard', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*/*', 'Operation': 'ManageDashboard', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/datacontainer/*', 'Operation': 'AccessDataContainer', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/datacontainer/*', 'Operation': 'ManageDataContainer', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*', 'Operation': 'AccessDataConnection', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*', 'Operation': 'ManageDataConnection', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/dataview/*', 'Operation': 'AccessDataView', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/dataview/*', 'Operation': 'ManageDataView', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/kpi/*', 'Operation': 'AccessKpi', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/kpi/*', 'Operation': 'ManageKpi', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/asset/*', 'Operation': 'AccessAsset', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/asset/*', 'Operation': 'ManageAsset', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Publisher, 'Path': '/' + __document_id, 'Operation': 'PublishHub', 'GrantedBy': 'system' });

                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Member, 'Path': '/' + __document_id, 'Operation': 'AccessHub', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Member, 'Path': '/' + __document_id + '/usergroup/*', 'Operation': 'AccessUserGroup', 'GrantedBy': 'system' });
                        this.AuthorizationsAllowed.push({ 'Operator': this.SecurityGroups.Member, 'Path': '/' + __document_id + '/asset/*', 'Operation': 'AccessAsset', 'GrantedBy': 'system' });
                        ";
            }
        }

        /// <summary>
        /// Templates keyed by operation, built anew on every get. Each is a JavaScript object
        /// literal with a free variable 'operator' that must be defined where the literal is
        /// evaluated. GrantedBy 'explicit' is what lets these entries survive the filter at the top
        /// of SystemPermissionsScript.
        /// </summary>
        [JsonIgnore]
        public Dictionary<Enum, string[]> ExplicitOperationScripts
        {
            get
            {
                return new Dictionary<Enum, string[]>()
                {
                    { Operation.ReadActivity, new string[] 
                        {
                            @"{ 'Operator': operator, 'Path': '/' + __document_id, 'Operation': 'ReadActivity', 'GrantedBy': 'explicit' }"
                        }
                    },
                    { Operation.ManageActivity, new string[] 
                        {
                            @"{ 'Operator': operator, 'Path': '/' + __document_id, 'Operation': 'ManageActivity', 'GrantedBy': 'explicit' }"
                        }
                    }
                };  
            }
        }

        /// <summary>
        /// Allows every Operation value by its ToAuthString form and adds the tag Id + '/', for
        /// example 'hub/42/'. That tag comes from Id, not from AuthorizationTag, which holds Name.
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
                           Operation = Operation.AccessHub.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.CrudDashboardGroup.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.CrudUserGroup.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.CrudDataSourceContainer.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.ManageMembers.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.ReindexDashboardGroups.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.ManageActivity.ToAuthString()
                        },
						new DocumentPermission
                        {
                           Allow = true,
                           Operation = Operation.ReadActivity.ToAuthString()
                        }
                    },
                    Tags = { Id + "/" }
                };
            }
        }

        /// <summary>
        /// Concatenates GetPermissionsFor results for hub roles against Hub, DashboardGroup,
        /// Dashboard, DataContainer, DataConnection and UserGroup, then passes them through
        /// ReduceSet.
        /// </summary>
        [JsonIgnore]
        public IDictionary<Enum, OperationPermission[]> PermissionMap
        {
            get
            {
                var map = this.GetPermissionsFor<Hub, Role, Hub>()
                            .Concat(this.GetPermissionsFor<Hub, Role, DashboardGroup>())
                            .Concat(this.GetPermissionsFor<Hub, Role, Dashboard>())
                            .Concat(this.GetPermissionsFor<Hub, Role, DataContainer>())
                            .Concat(this.GetPermissionsFor<Hub, Role, DataConnection>())
                            .Concat(this.GetPermissionsFor<Hub, Role, UserGroup>());

                return map.ReduceSet();
            }
        }
        #endregion

        public IDictionary<string, string> SecurityGroups { get; set; }
    }
}
