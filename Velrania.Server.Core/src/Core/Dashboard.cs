/*
 * Describes one dashboard document: its colours and style, definition string, data sources and
 * items, its place in a hub and dashboard group, and its authorization data. Two unique-constraint
 * fields guard it: Guid, created at construction, and UniqueId, which UpdateConstraints derives
 * from group and name. AuthorizationPath and AuthorizationTag change only when
 * UpdateAuthorizationPath runs. The JsonIgnore members are rebuilt on each read and are not
 * serialized; they supply the document map and the scripts that reset and rebuild
 * AuthorizationsAllowed.
 */
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Velrania.Server.Core
{
    [Serializable]
    public class Dashboard : IAuthorizableEntity, ISecurableEntity, ICombinedConstraints
    {
        /// <summary>
        /// These names pass through ToAuthString to become the operation strings of the permission
        /// entries here and in Authorization.
        /// </summary>
        public enum Operation
        {
            AccessDashboard,
            UpdateDashboard,
            DeleteDashboard
        }


        public string Id { get; set; }
        
        /// <summary>
        /// Two stored dashboards cannot share a Guid, and the constructor creates a new one for
        /// each instance.
        /// </summary>
        [UniqueConstraint] public string Guid { get; set; }
        [UniqueConstraint] public string UniqueId { get; set; }
        
        public string Name { get; set; }

        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        public string Description { get; set; }

        public DateTime RefreshBase { get; set; }

        public int ThumbnailRefeshInterval { get; set; }

        //Version 2.0.0 (Jan.2014)
        public DateTime ThumbnailRefreshIntervalModified { get; set; }

        [Obsolete]
        public LiveTileInfo LiveTileInfo { get; set; }

        [Obsolete]
        public int LiveTileRefreshInterval { get; set; }

        public bool EnableDataCache { get; set; }
        public bool EnableSavedCredentials { get; set; }
        public string DefinitionString { get; set; }

        //Version 2.0.0 (Jan.2014)
        public string DefinitionVersion { get; set; }

        [Obsolete]
        public IList<XElement> DataSources { get; set; }

        public IList<DashboardDataSource> DataSourceItems { get; set; }
        public IList<DashboardDataItem> Data { get; set; }


        //intra-document relationship
        public string DashboardGroupId { get; set; }

        //intra-document relationship
        public string HubId { get; set; }

        public int Index { get; set; }
        public string StyleName { get; set; }

        //Version 2.0.0
        public string CustomStyleName { get; set; }

        public string Accent { get; set; }

        public string TileColor { get; set; }
        public string TitleColor { get; set; }
        public string BackgroundColor { get; set; }
        public string HighlightColor { get; set; }
        public string Language { get; set; }
        public bool CanCacheData { get; set; }
        public bool Hidden { get; set; }
        public bool ThumbnailRequested { get; set; }
        public IList<RelatedKpi> RelatedKpis { get; set; }

        public IDictionary<string, string> SecurityGroups { get; set; }

        public string AuthorizationPath { get; set; }

        // '/hubs/hub1/my_dashs/dash2'
        public void UpdateAuthorizationPath()
        {
            // With HubId 'hubs/1', DashboardGroupId 'dashboardgroups/2' and Guid 'k3x', the path
            // is '/hubs/1/dashboardgroups/2/k3x'. A null HubId or group leaves an empty segment.
            // The tag is the Guid alone.
            AuthorizationPath = "/" + HubId + "/" + DashboardGroupId + "/" + Guid;
            AuthorizationTag = Guid;
        }

        public string AuthorizationTag { get; set; }

        /// <summary>
        /// Starts as an empty array; SystemPermissionsScript keeps only the entries whose GrantedBy
        /// is 'explicit'.
        /// </summary>
        public AuthorizationEntry[] AuthorizationsAllowed { get; set; }


        public Dashboard()
        {
            Id = "dashboard/";
            // A new System.Guid passed through ToHexatridecimalString gives each new dashboard a
            // fresh unique-constraint value.
            Guid = System.Guid.NewGuid().ToHexatridecimalString();
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
            // Every collection starts non-null and empty, including the obsolete DataSources, so a
            // new dashboard can be filled without null checks.
            Data = new List<DashboardDataItem>();
            DataSources = new List<XElement>();
            DataSourceItems = new List<DashboardDataSource>();
            RelatedKpis = new List<RelatedKpi>();
            ThumbnailRequested = true;
            SecurityGroups = new Dictionary<string, string>();
            AuthorizationsAllowed = new AuthorizationEntry[0];
        }


        #region Authorization

        [JsonIgnore]
        public DocumentAuthorization AuthorizationMap
        {
            get
            {
                // Built anew on every read: allow entries for the three dashboard operations,
                // tagged with Id, DashboardGroupId and HubId, each followed by a slash.
                return new DocumentAuthorization()
                {
                    Permissions =
                    {
                        new DocumentPermission()
                        {
                            Allow = true,
                            Operation = Operation.AccessDashboard.ToAuthString()
                        },
                        new DocumentPermission()
                        {
                            Allow = true,
                            Operation = Operation.UpdateDashboard.ToAuthString()
                        },
                        new DocumentPermission()
                        {
                            Allow = true,
                            Operation = Operation.DeleteDashboard.ToAuthString()
                        }
                    },

                    Tags =
                    {
                        Id + "/",
                        DashboardGroupId + "/",
                        HubId + "/"
                    }
                };
            }
        }


        [JsonIgnore]
        public IDictionary<Enum, OperationPermission[]> PermissionMap
        {
            get
            {
                // Always an empty dictionary, created afresh on each read.
                return new Dictionary<Enum, OperationPermission[]>();
            }
        }
        

        // dashboard.AuthorizationsAllowed is in every cached dashboard response. 
        // We need to let the server do all the authorization work and not rely on the client,
        // which could be modified by the user.

        [JsonIgnore]
        public string SystemPermissionsScript
        {
            // The returned JavaScript runs underscore's _.filter over this.AuthorizationsAllowed.
            // Any entry whose GrantedBy is missing or not 'explicit' is dropped.
            get
            {
                // wipe out the authorizationsAllowed from the client
                // so it won't send the futile results to the server.

                return "this.AuthorizationsAllowed = _.filter(this.AuthorizationsAllowed, function(a){ return a.GrantedBy == 'explicit'; });";
            }
        }


        [JsonIgnore]
        public Dictionary<Enum, string[]> ExplicitOperationScripts
        {
            get
            {
                // Maps AccessDashboard to a JavaScript object literal that expects the variables
                // operator, hubid, dashboardgroupid and guid in scope. Its Path has the same shape
                // as AuthorizationPath. Its GrantedBy is 'explicit', so entries built from it
                // survive the filter in SystemPermissionsScript.
                return new Dictionary<Enum, string[]>()
                {
                    {
                        Operation.AccessDashboard,
                        new[]
                    {
                          "{ 'Operator': operator, 'Path': '/' + hubid + '/' + dashboardgroupid + '/' + guid, 'Operation': 'AccessDashboard', 'GrantedBy': 'explicit' }"
                    }
                    }
                };
            }
        }

        #endregion


        #region Constraints
        public void UpdateConstraints()
        {
            // Names must be unique within a group: 'Sales' in 'dashboardgroups/2' gives
            // 'dashboardgroups/2:Sales', and the same name is allowed in another group. The value
            // stays stale after a rename or move until this runs again.
            UniqueId = DashboardGroupId + ":" + Name;
        } 
        #endregion
    }
}
