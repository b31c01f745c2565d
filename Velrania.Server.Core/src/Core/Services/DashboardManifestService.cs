/*
 * Builds a per-user XML manifest whose root Server element holds, in order, a Permissions element,
 * the sorted Hub and DashboardGroup elements, and one Dashboard element per visible dashboard.
 * Generate walks hubs, then the groups in each hub, then the dashboards in each group, all
 * filtered for the user. At each level it asks the authorization service for rights and records
 * them as a Permission entry. SerializeDashboard renders one dashboard, including live-tile value
 * and target read from its key-metric table. GetManifestDto turns a dictionary of lookup items
 * into a ManifestDto, substituting empty arrays for missing entries.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Indexes;
using Raven.Client;
using Raven.Client.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NLog;

namespace Velrania.Server.Core.Services
{
    /// <summary>
    /// Dashboard manifest service
    /// </summary>
    public partial class DashboardManifestService : IDashboardManifestService
    {
        #region Private vars

        /// <summary>
        /// Shared by all instances; records how long generation took and which user it was for.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Opened as a session around the live-tile data read in SerializeDashboard.
        /// </summary>
        private readonly IDocumentStore _store;
        private readonly IAuthorizationService _auth;
        private readonly IHubService _hubs;
        private readonly IDashboardGroupService _groups;
        private readonly IDashboardService _dashboards;
        private readonly IMappingEngine _mapper;
        private readonly IInstanceService _instance;
        /// <summary>
        /// Supplies the key-metric table CSV from which live-tile value and target are parsed.
        /// </summary>
        private readonly IDataService _data;
        private readonly IKpiService _kpis;
        private readonly IAssetService _assets;

        #endregion


        /// <summary>
        /// Constructs a new instance of the manifest service
        /// </summary>
        public DashboardManifestService(IDocumentStore store, 
            IAuthorizationService auth,
            IHubService hubs,
            IDashboardGroupService groups,
            IDashboardService dashboards, 
            IInstanceService instance, 
            IDataService data,
            IKpiService kpis,
            IAssetService assets,
            IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _hubs = hubs;
            _groups = groups;
            _dashboards = dashboards;

            _mapper = mapper;
            _instance = instance;
            _data = data;
            _kpis = kpis;
            _assets = assets;
        }

        /// <summary>
        /// Generates a manifest for a dashboard that was just published
        /// </summary>
        public XElement Generate(string userid, Dashboard addDashboard, string hubname, string groupName)
        {
            //
            // just publish this one thing live -- don't force a full regeneration
            //
            var doc = Generate(userid);

            //
            // Doing naive implementation; it might be worth the perf hit to add the new dashboard node before order by
            //
            if (doc.Elements("Dashboard").Where(x => x.Attribute("Guid").Value == addDashboard.Guid).FirstOrDefault() == null)
            {
                // The Guid check matches only direct Dashboard children, so a dashboard the user
                // can already see is not added twice. An appended one lands after every other
                // dashboard and gets no Permission entry.
                doc.Add(SerializeDashboard(addDashboard, hubname, groupName, userid));
            }

            return doc;
        }

        /// <summary>
        /// Returns manifest DTO object during the manifest insert/generation
        /// </summary>
        public ManifestDto GetManifestDto(string execid, bool withpermissions)
        {
            // The as cast gives null when the items are not a string-keyed dictionary, so the
            // method then returns null without building anything.
            var dict = GetManifestItems(execid, withpermissions) as IDictionary<string, Object>;
            if (dict != null)
            {
                // Any exception thrown while building, for example from Select when the Dashboards
                // entry is not an IEnumerable of Dashboard, is swallowed and the method falls
                // through to return null.
                try
                {
                    // A missing key or null value gives an empty array. A present value of another
                    // type gives null, because as yields null rather than the default. Dashboards
                    // are copied into new objects carrying only the listed fields, so Description,
                    // LiveTileInfo and the rest stay at defaults. ToArray forces the copy inside
                    // the try.
                    return new ManifestDto
                    {
                        Hubs = (dict.ContainsKey("Hubs")          && dict["Hubs"]          != null) ? dict["Hubs"]          as IEnumerable<HubDto>            : new HubDto[] { },
                        HubsPublish = (dict.ContainsKey("HubsPublish")            && dict["HubsPublish"]                   != null) ? dict["HubsPublish"]                   as IEnumerable<String>            : new string[]{ }, 
                        HubsManage = (dict.ContainsKey("HubsManage")          && dict["HubsManage"]                != null) ? dict["HubsManage"]                as IEnumerable<String>            : new string[] { }, 
                        DashboardGroups = (dict.ContainsKey("DashboardGroups")  && dict["DashboardGroups"]  != null) ? dict["DashboardGroups"]  as IEnumerable<DashboardGroupDto>   : new DashboardGroupDto[] { },
                        Dashboards = (dict.ContainsKey("Dashboards")    && dict["Dashboards"]    != null) ? 
                            (dict["Dashboards"] as IEnumerable<Dashboard>)
                                .Select(x => { var r = new Dashboard {
                                    Index = x.Index,
                                    StyleName = x.StyleName,
                                    Accent = x.Accent,
                                    Language = x.Language,

                                    TileColor = x.TileColor,
                                    TitleColor = x.TitleColor,
                                    BackgroundColor = x.BackgroundColor,
                                    HighlightColor = x.HighlightColor,

                                    Hidden = x.Hidden,
                                    CanCacheData = x.CanCacheData,
                                    DashboardGroupId = x.DashboardGroupId,
                                    DefinitionVersion = x.DefinitionVersion,
                                    HubId = x.HubId,
                                    Name = x.Name,
                                    Guid = x.Guid,
                                    Id = x.Id,
                                    Modified = x.Modified,
                                    CustomStyleName = x.CustomStyleName
                                }; x = r; return r; } ).ToArray() : new Dashboard [] { },
                        DashboardsManage = (dict.ContainsKey("DashboardsManage")   && dict["DashboardsManage"]         != null) ? dict["DashboardsManage"]         as IEnumerable<String>           : new string[] { },
                        Kpis = (dict.ContainsKey("Kpis")         && dict["Kpis"]          != null) ? dict["Kpis"]          as IEnumerable<KpiDto>           : new KpiDto[] { },
                        Themes = (dict.ContainsKey("Themes")                     && dict["Themes"]                        != null) ? dict["Themes"] as IEnumerable<AssetDto>  : new AssetDto[] { },
                    };
                }
                catch
                {
                }
                
            }
            // Reached when the items were not a dictionary or building the DTO threw.
            return null;
        }

        /// <summary>
        /// Generates a manifest for a user, filtered by permissions
        /// </summary>
        public XElement Generate(string userid)
        {
            // Timed from here to the Elapsed log call at the end.
            var sw = Stopwatch.StartNew();

            // Mode is Single when the instance loaded by SettingsUtil.INSTANCE_ID has IsPremesis
            // set, otherwise Multi.
            var doc = new XElement("Server", new XAttribute("Mode", _instance.Load(SettingsUtil.INSTANCE_ID).IsPremesis ? "Single" : "Multi"));

            // Collects one Permission element per hub, group and dashboard visited; prepended to
            // the document after the walk.
            var perms = new XElement("Permissions");

            // Holds both Hub and DashboardGroup elements outside the document so they can be
            // sorted and prepended together at the end.
            var hubs = new List<XElement>();

            //
            // -------------------------------------------------------------------------------------
            // Main algorithm start
            // By design, hubs cannot be deeply nested, they also cannot set permissions
            // However, the administrator hubs do apply anonymous filtering, so hub access applies
            // only to standard all-users access hubs
            // -------------------------------------------------------------------------------------
            //
            foreach (var hub in _hubs.GetHubs(userid, false))
            {
                // we assume we have view access throughout here (assuming from GetAccessibleHubs)
                // so all we need to look for is the hub-level admin

                var hubAuthZ = _auth.CheckAccess(hub.Id, userid, Hub.Operation.CrudDashboardGroup);

                // Hub and DashboardGroup elements are siblings rather than nested, so each group
                // carries its hub id instead.
                hubs.Add(new XElement("Hub", 
                    new XAttribute("Name", hub.Name), 
                    new XAttribute("Id", hub.Id)));

                // Hub rights come from the single CrudDashboardGroup check; AddPermission removes
                // the text Hub from each key.
                AddPermission(hub.Id, hubAuthZ, perms, "Hub");

                // The false argument is passed through as given; only groups this user can see are
                // returned.
                var groups = _groups.GetGroupsInHub(userid, hub.Id, false);
                foreach (var group in groups)
                {
                    // check publish authorization and child dashboards
                    var groupAuthZ = _auth.CheckAccess(group.Id, userid, DashboardGroup.Operation.PublishDashboard);
                    // The Hub attribute links this flat element back to its parent hub by id.
                    hubs.Add(new XElement("DashboardGroup", 
                        new XAttribute("Name", group.Name), 
                        new XAttribute("Id", group.Id), 
                        new XAttribute("Hub", hub.Id)));

                    // Stored under the group id, with any occurrence of DashboardGroup removed
                    // from each key.
                    AddPermission(group.Id, groupAuthZ, perms, "DashboardGroup");

                    // Dashboards are listed per group, so a dashboard is reached only through a
                    // visible hub and group.
                    var dashboards = _dashboards.GetDashboardsInGroup(userid, group.Id);

                    foreach (var dashboard in dashboards)
                    {
                        //
                        // Optimization here, if we have publish dashboard access (say through DashboardsManage), we don't need to check dashboard crud
                        //
                        IDictionary<string, bool> authZ;
                        // Publish right on the group covers update and delete on every dashboard
                        // in it, so the per-dashboard check is skipped, saving one authorization
                        // call per dashboard.
                        if (groupAuthZ["PublishDashboard"])
                        {
                            // Both rights are granted outright, keyed by the operations' auth
                            // strings so the attributes have the same shape as a checked result.
                            authZ = new Dictionary<string,bool>{ { Velrania.Server.Core.Extensions.AuthorizationExtensions.ToAuthString(Dashboard.Operation.UpdateDashboard), true }, { Velrania.Server.Core.Extensions.AuthorizationExtensions.ToAuthString(Dashboard.Operation.DeleteDashboard), true } };
                        }
                        else
                        {
                            // Without group publish rights, update and delete are checked for this
                            // dashboard in one call.
                            authZ = _auth.CheckAccess(dashboard.Id, userid,
                                Dashboard.Operation.UpdateDashboard,
                                Dashboard.Operation.DeleteDashboard
                            );
                        }

                        // Dashboards are keyed by Guid, unlike hubs and groups keyed by Id,
                        // matching the Guid attribute on the Dashboard element.
                        AddPermission(dashboard.Guid, authZ, perms, "Dashboard");

                        // Appended straight to the document in walk order; these end up after the
                        // sorted hub and group block.
                        var xd = SerializeDashboard(dashboard, hub.Name, group.Name, userid);

                        doc.Add(xd);
                    }
                }
            }

            //
            // -------------------------------------------------------------------------------------
            // Main algorithm end
            // -------------------------------------------------------------------------------------
            //
            doc.AddFirst(hubs.OrderBy(x => x.Name.LocalName));
            // Prepended last so Permissions becomes the first child. The preceding sort is by
            // element name, and DashboardGroup sorts before Hub, so all group elements precede all
            // hub elements. The sort is stable, so walk order is kept within each name.
            doc.AddFirst(perms);

            //
            // close out and return
            //
            _logger.Elapsed("GenerateManifest", sw);
            // Written after the elapsed-time entry; the user id is logged as given.
            _logger.Debug("Gerenated mainfest for {0}.", userid);

            return doc;
        }

        /// <summary>
        /// Adds the permission to the permissions element
        /// </summary>
        private void AddPermission(string id, IDictionary<string, bool> permissions, XElement el, string typestring)
        {
            // One Permission element per object, with an Id attribute and one attribute per right.
            // Replace strips every occurrence of typestring, so a key such as UpdateDashboard
            // becomes Update. Two keys that collapse to the same name would make XElement throw
            // for a duplicate attribute.
            el.Add(new XElement("Permission", 
                new XAttribute("Id", id), 
                permissions.Select(x => new XAttribute(x.Key.Replace(typestring, ""), x.Value))));
        }

        /// <summary>
        /// Generates a new dashboard element in the manifest
        /// </summary>
        private XElement SerializeDashboard(Dashboard dashboard, string hubname, string groupName, string userid)
        {
            //
            // Check for special live tile data, based on table selection
            //
            String val = null;
            // val and targ stay null unless a live-tile row is parsed, and then render as
            // Undefined.
            String targ = null;
            DateTime? liveTileValueModified = null;

            // Strips one optional leading and trailing double quote: the quoted text 42.5 becomes
            // 42.5, and an unquoted value passes through. An empty string does not match, and the
            // group value is then an empty string.
            Func<String, String> sanitizeCsv = x => Regex.Match(x, "^\"?(.+?)\"?$").Groups[1].Value;

            //
            // try our hands at live tile generation
            //
            try
            {
                // Live-tile parsing is attempted only when a key-metric table is configured;
                // otherwise every tile field renders as Undefined.
                if (dashboard.LiveTileInfo != null && dashboard.LiveTileInfo.KeyMetricTableGuid != null)
                {
                    string tileCsv = null;
                    // The session is opened and disposed around the read; the session object
                    // itself is not used here.
                    using (_store.OpenSession())
                    {
                        // Requests just the key-metric table by its guid, in the context of this
                        // dashboard's guid.
                        var data = _data.GetData(userid, new string[] { dashboard.LiveTileInfo.KeyMetricTableGuid }, dashboard.Guid);

                        // Any other result type leaves value, target and modified time unset.
                        if (data is DataItems.Result[])
                        {
                            //
                            // Select again, but just the single live tile
                            //
                            tileCsv = (data as DataItems.Result []).Select(x => x.Data).SingleOrDefault();

                            //
                            // Grab the first two lines
                            //
                            if (tileCsv != null)
                            {
                                // A non-null tileCsv means the result held exactly one item, since
                                // SingleOrDefault throws on more, and that exception is caught
                                // below. Index 0 is therefore that item.
                                liveTileValueModified = (data as DataItems.Result[])[0].Modified;
                                // The first line is treated as a header and skipped. The second
                                // holds value then target: a row of 1200,1500 gives val 1200 and
                                // targ 1500.
                                using (var sr = new StringReader(tileCsv))
                                {
                                    sr.ReadLine();
                                    // With only one line, kpiLine is null and Split throws. The
                                    // catch then leaves Modified set while Value and Target render
                                    // as Undefined.
                                    var kpiLine = sr.ReadLine();
                                    var line = kpiLine.Split(',');
                                    val = sanitizeCsv(line.FirstOrDefault().Trim());
                                    // With a single field, Skip(1).FirstOrDefault() is null and
                                    // Trim throws after val is already set, so only Target stays
                                    // Undefined.
                                    targ = sanitizeCsv(line.Skip(1).FirstOrDefault().Trim());
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // no-op in case of error
            }

            //
            // Output the manifest XML for this dashboard
            //
            var xdash = new XElement("Dashboard",
                new XAttribute("Hub", hubname),
                new XAttribute("Group", groupName),
                new XAttribute("Guid", dashboard.Guid),
                new XAttribute("Modified", dashboard.Modified.ToJavascriptString()),
                new XAttribute("Index", dashboard.Index),
                new XElement("Name", dashboard.Name),
                new XElement("Description", dashboard.Description ?? ""),
                new XElement("DataSources", dashboard.DataSourceItems),
                new XElement("DashboardStyleName", dashboard.StyleName ?? "Default"),
                new XElement("DashboardAccent", dashboard.Accent ?? "false"),
                new XElement("DashboardLanguage", dashboard.Language ?? "en-US"),
                new XElement("ThumbnailUri", UriUtil.BASE_URI + "api/dashboard/thumb?guid=" + dashboard.Guid + "&token={0}&size={1}"),
                new XElement("DefinitionUri", UriUtil.BASE_URI + "api/dashboard/definition?token={0}&guid=" + dashboard.Guid),
                new XElement("RefreshBase", dashboard.RefreshBase.ToJavascriptString()),

                //
                // Per http://msdn.microsoft.com/en-us/windows/desktop/jj650513.aspx
                //
                new XElement("LiveTileUri", UriUtil.BASE_URI + "livetiles/" + dashboard.Guid + ".png"),
                new XElement("LiveTileRefreshInterval", dashboard.LiveTileRefreshInterval),


                //
                // Live tile information
                //
                new XElement("LiveTileInfo",
                    new XAttribute("Modified", !liveTileValueModified.HasValue ? "Undefined" : liveTileValueModified.Value.ToJavascriptString()),
                    new XElement("Name", dashboard.LiveTileInfo == null ? "Undefined" : dashboard.LiveTileInfo.Name),
                    new XElement("Value", val == null ? "Undefined" : val),
                    new XElement("Target", targ == null ? "Undefined" : targ),
                    new XElement("KeyMetricTableGuid", dashboard.LiveTileInfo == null || dashboard.LiveTileInfo.KeyMetricTableGuid == null ? "Undefined" : dashboard.LiveTileInfo.KeyMetricTableGuid.ToString()),
                    new XElement("Comparison", dashboard.LiveTileInfo == null ? "Undefined" : dashboard.LiveTileInfo.Comparison.ToString()),
                    new XElement("NumberFormat", dashboard.LiveTileInfo == null ? "Undefined" : dashboard.LiveTileInfo.NumberFormat.ToString())

                ),

                //
                // Data Cache
                //
                new XElement("EnableDataCache", dashboard.EnableDataCache),

                //
                // Store Data Allowed
                //
                new XElement("EnableSavedCredentials", dashboard.EnableSavedCredentials)
            );

            // Unset tile values render as the text Undefined. Null style, accent and language fall
            // back to Default, false and en-US. ThumbnailUri and DefinitionUri keep literal {0}
            // and {1} format placeholders, which are not filled here.
            return xdash;
        }
    }
}
