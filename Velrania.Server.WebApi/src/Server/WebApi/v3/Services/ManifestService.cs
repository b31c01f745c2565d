/*
 * Builds the dashboard manifest for the calling user by asking the manifest service for a
 * dictionary of hubs, themes, KPIs, dashboard groups, dashboards and, for the full client,
 * permission id lists. It then turns these into one nested response: hubs hold a theme, KPI groups
 * and dashboard groups, and dashboard groups hold dashboards. Every location is built from the
 * request's route root, so all links point back at the host that served the call. When the device
 * is "full", browse, publish and runtime links plus permission entries are added. The elapsed time
 * of each call is added to a pair of performance counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class ManifestService : CacheAwareService
    {
        /// <summary>
        /// Services come in through the constructor and are only read afterwards, so one instance
        /// holds no state of its own between calls apart from what the base class keeps for the
        /// cache client.
        /// </summary>
        private readonly IDashboardManifestService _manifests;
        private readonly IAuthorizationService _auth;
        private readonly IAdministrationService _admin;
        private readonly IPerformanceCounterService _perf;
        private readonly IMappingEngine _mapper;

        public ManifestService(IDashboardManifestService manifests,
                IAuthorizationService auth,
                IAdministrationService admin,
                IPerformanceCounterService perf,
                IMappingEngine mapper,
                ICacheClient cache)
                : base(cache)
        {
            _manifests = manifests;
            _auth = auth;
            _admin = admin;
            _perf = perf;
            _mapper = mapper;
        }

        /// <summary>
        /// Handles a manifest request in one pass: top-level links, then the optional full-client
        /// links, then the per-hub tree. The stopwatch covers all of it.
        /// </summary>
        public ManifestResponse Get(ManifestRequest request)
        {
            // Started before any lookup so the recorded time covers the manifest service call and
            // all mapping.
            Stopwatch sw = Stopwatch.StartNew();
            string apiroot = this.Request.GetRouteRoot();

            ManifestResponse res = new ManifestResponse();

            // Removes every "user/" text from the user id, so "user/42" gives
            // ".../user/42/avatar?size=" with the id part "42". The URL ends with an empty size
            // value.
            res.AvatarLocation = string.Format("{0}/user/{1}/avatar?size=", apiroot, UserId.Replace("user/", ""));
            // Activity feed link with no entity filter, empty before and after bounds and a fixed
            // page size of 20.
            res.ActivityLocation = string.Format("{0}/activity?entity=&before=&after=&max=20", apiroot);

            string device = request.Device;

            // Only the exact, case-sensitive string "full" turns on the extra links. A null or any
            // other device value gets the compact manifest.
            if (device == "full")
            {
                res.AssetBrowseLocation = string.Format("{0}/asset/browse", apiroot);
                res.DataBrowseLocation = string.Format("{0}/data/browse", apiroot);
                res.DataItemsLocation = string.Format("{0}/data/items", apiroot);
                res.DashboardGroupLocation = string.Format("{0}/dashboardgroup", apiroot);
                res.DashboardPublishLocation = string.Format("{0}/dashboard", apiroot);
                res.DataHashLocation = string.Format("{0}/data/hash", apiroot);

                // The runtime links are set only when a non-empty version comes back. Otherwise
                // both properties stay unset. The version is URL-encoded because it goes into a
                // query string.
                string js_runtime_version = _admin.GetActiveJsRuntimeVersion();
                if (!string.IsNullOrEmpty(js_runtime_version))
                {
                    res.JsRuntimeVersion = js_runtime_version;
                    res.JsRuntimeLocation = string.Format("{0}/jsruntime?version={1}", apiroot, HttpUtility.UrlEncode(js_runtime_version));
                }
            }

            // The boolean tells the manifest service whether to include the full-client permission
            // lists. The result is read through string keys and "as" casts, so it must be a
            // Dictionary<string, object> that contains a "Hubs" key.
            Dictionary<string, object> manifestCollection = _manifests.GetManifestItems(UserId, device == "full") as Dictionary<string, object>;
            HubDto[] hubs;

            // When there are no hubs, Hubs and Theme stay unset on the response. The performance
            // counters are still updated below.
            if (manifestCollection["Hubs"] != null)
            {
                // cast our DTOs
                hubs = manifestCollection["Hubs"] as HubDto[];
                // Each "as" cast gives null if the stored value has another type. Groups,
                // dashboards, themes and KPIs are used below without null checks, so they must be
                // non-null arrays whenever hubs are present.
                DashboardGroupDto[] groups = manifestCollection["DashboardGroups"] as DashboardGroupDto[];
                Core.Dashboard[] dashboards = manifestCollection["Dashboards"] as Core.Dashboard[];
                AssetDto[] themes = manifestCollection["Themes"] as AssetDto[];
                KpiDto[] kpis = manifestCollection["Kpis"] as KpiDto[];
                // The three permission lists are read only for the full device and stay null
                // otherwise. They are used only inside the matching "full" branches.
                string[] hubspublish = device == "full" ? manifestCollection["HubsPublish"] as string[] : null;
                string[] hubsmanage = device == "full" ? manifestCollection["HubsManage"] as string[] : null;
                string[] dashboardsmanage = device == "full" ? manifestCollection["DashboardsManage"] as string[] : null;

                // A theme with no hub id is the tenant-wide theme. SingleOrDefault throws if more
                // than one such theme exists, so at most one is allowed.
                AssetDto tenant_theme = themes.SingleOrDefault(x => x.HubId == null);
                if (tenant_theme != null)
                {
                    res.Theme = new Theme()
                    {
                        Location = string.Format("{0}/asset/item?id={1}&key=", apiroot, HttpUtility.UrlEncode(tenant_theme.Id)),
                        Name = tenant_theme.Name,
                        Modified = tenant_theme.Modified
                    };
                }

                // map to the return manifest
                res.Hubs = hubs.Select(hub =>
                {
                    // hub properties
                    Hub model_hub = new Hub()
                    {
                        Id = hub.Id,
                        Name = hub.Name,
                        ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, HttpUtility.UrlEncode(hub.Id))
                    };

                    // Hub browse links are added only for the full client.
                    if (device == "full")
                    {
                        model_hub.DataBrowseLocation = string.Format("{0}/data/browse?hub={1}", apiroot, HttpUtility.UrlEncode(hub.Id));
                        model_hub.AssetBrowseLocation = string.Format("{0}/asset/browse?hub={1}", apiroot, HttpUtility.UrlEncode(hub.Id));
                        // A hub whose id appears in the manage list gets a single
                        // CrudDashboardGroup permission. Other hubs get null, not an empty array.
                        model_hub.Permissions = hubsmanage.Any(x => x == hub.Id) ? new Permission[] { new Permission() { Allowed = true, Key = "CrudDashboardGroup" } } : null;
                    }

                    // hub theme
                    AssetDto theme = themes.SingleOrDefault(x => x.HubId == hub.Id);

                    // A hub theme is matched by HubId, and SingleOrDefault again requires at most
                    // one per hub. Hubs without a theme keep Theme as null.
                    if (theme != null)
                    {
                        model_hub.Theme = new Theme()
                        {
                            Location = string.Format("{0}/asset/item?id={1}&key=", apiroot, HttpUtility.UrlEncode(theme.Id)),
                            Name = theme.Name,
                            Modified = theme.Modified
                        };
                    }

                    // hub kpi groups
                    if (kpis.Where(x => x.HubId == hub.Id).Count() > 0)
                    {
                        // KpiGroups stays null for hubs with no KPIs. The grouping key compares
                        // all four fields, so two KPIs with the same GroupId but cultures "en-US"
                        // and "de-DE" end up in two separate KpiGroup entries.
                        model_hub.KpiGroups = kpis.Where(x => x.HubId == hub.Id)
                                        .GroupBy(x => new { Id = x.GroupId, Name = x.GroupName, Index = x.GroupIndex, Culture = x.Culture })
                                        .Select(x => new KpiGroup()
                                        {
                                            Name = x.Key.Name,
                                            Id = x.Key.Id,
                                            Index = x.Key.Index,
                                            Culture = x.Key.Culture,
                                            Items = x.Select(k =>
                                            {
                                                Kpi kpi = new Kpi();
                                                kpi.Id = k.Id;
                                                kpi.Name = k.Name;
                                                kpi.Index = k.Index;
                                                // The related link carries the KPI, hub and group
                                                // ids plus the requested KPI format, each
                                                // URL-encoded, so the server can rebuild the same
                                                // context.
                                                kpi.RelatedLocation = string.Format("{0}/kpi?id={1}&hubid={2}&groupid={3}&kpiformat={4}",
                                                                        apiroot,
                                                                        HttpUtility.UrlEncode(k.Id),
                                                                        HttpUtility.UrlEncode(hub.Id),
                                                                        HttpUtility.UrlEncode(x.Key.Id),
                                                                        HttpUtility.UrlEncode(request.KpiFormat));
                                                kpi.ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, HttpUtility.UrlEncode(k.Id));

                                                // The exact format "dictionary" passes the raw
                                                // property bag through. Any other value, including
                                                // null, uses the typed fields produced by
                                                // AutoMapper.
                                                if (request.KpiFormat == "dictionary")
                                                {
                                                    kpi.Properties = k.Properties;
                                                }
                                                else
                                                {
                                                    // Only the value fields are copied from the mapped
                                                    // object. This keeps the ids, index and links
                                                    // already set on kpi instead of taking whatever the
                                                    // mapping would give them.
                                                    Kpi modelkpi = _mapper.Map<KpiDto, Kpi>(k);
                                                    kpi.Goal = modelkpi.Goal;
                                                    kpi.Status = modelkpi.Status;
                                                    kpi.Trend = modelkpi.Trend;
                                                    kpi.TrendSet = modelkpi.TrendSet;
                                                    kpi.Value = modelkpi.Value;
                                                    kpi.ValueFormat = modelkpi.ValueFormat;
                                                    kpi.Visualization = modelkpi.Visualization;
                                                }

                                                return kpi;
                                            }).ToArray()
                                        }).ToArray();
                    }

                    // hub dashboard groups
                    if (groups.Where(x => x.HubId == hub.Id).Count() > 0)
                    {
                        // Groups stays null for hubs with no dashboard group. Groups are picked by
                        // HubId, and each group keeps the source order.
                        model_hub.Groups = groups.Where(x => x.HubId == hub.Id)
                                        .Select(group =>
                                        {
                                            // group properties
                                            Group model_group = new Group()
                                            {
                                                Id = group.Id,
                                                Name = group.Name,
                                                Index = group.Index
                                            };

                                            if (device == "full")
                                            {
                                                // The PublishDashboard permission depends on the
                                                // hub, not the group, so every group in a hub whose
                                                // id is in the publish list gets the same entry.
                                                model_group.Permissions = hubspublish.Any(x => x == hub.Id) ? new Permission[] { new Permission() { Allowed = true, Key = "PublishDashboard" } } : null;
                                            }
                                            // dasboards
                                            if (dashboards.Where(x => x.DashboardGroupId == group.Id).Count() > 0)
                                            {
                                                // Dashboards are attached by DashboardGroupId. A
                                                // group with no dashboards keeps Dashboards as null.
                                                model_group.Dashboards = dashboards.Where(x => x.DashboardGroupId == group.Id)
                                                                            .Select(dashboard =>
                                                                            {
                                                                                // Missing values get defaults: a null Accent becomes
                                                                                // false, a null style becomes "Default" and a null
                                                                                // custom style becomes an empty string. A non-null
                                                                                // Accent must be text that bool.Parse accepts, such
                                                                                // as "True" or "false". The dashboard Guid goes into
                                                                                // the URLs without URL-encoding.
                                                                                Dashboard model_dashboard = new Dashboard()
                                                                                {
                                                                                    Accent = dashboard.Accent != null ? bool.Parse(dashboard.Accent) : false,
                                                                                    Id = dashboard.Guid,
                                                                                    Index = dashboard.Index,
                                                                                    Name = dashboard.Name,
                                                                                    Style = dashboard.StyleName == null ? "Default" : dashboard.StyleName,
                                                                                    CustomStyleName = dashboard.CustomStyleName == null ? string.Empty : dashboard.CustomStyleName,
                                                                                    TileColor = dashboard.TileColor,
                                                                                    TitleColor = dashboard.TitleColor,
                                                                                    BackgroundColor = dashboard.BackgroundColor,
                                                                                    HighlightColor = dashboard.HighlightColor,
                                                                                    Hidden = dashboard.Hidden,
                                                                                    CanCacheData = dashboard.CanCacheData,
                                                                                    DefinitionVersion = dashboard.DefinitionVersion,
                                                                                    Modified = dashboard.Modified,
                                                                                    ThumbnailUri = string.Format("{0}/dashboard/thumbnail?guid={1}&size=", apiroot, dashboard.Guid),
                                                                                    ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, dashboard.Guid),
                                                                                    
                                                                                };

                                                                                if (device == "full")
                                                                                {
														                            // The full client also gets a language, defaulting
														                            // to "en-US", and the data source, definition and
														                            // asset links.
														                            model_dashboard.Language = dashboard.Language == null ? "en-US" : dashboard.Language;
                                                                                    model_dashboard.DataSourcesUri = string.Format("{0}/dashboard/datasources?guid={1}", apiroot, dashboard.Guid);
                                                                                    model_dashboard.DefinitionUri = string.Format("{0}/dashboard/definition?guid={1}", apiroot, dashboard.Guid);
                                                                                    model_dashboard.AssetsUri = string.Format("{0}/dashboard/assets?guid={1}", apiroot, dashboard.Guid);
                                                                                    // Update and delete rights are always granted
                                                                                    // together, and only for dashboards whose Guid
                                                                                    // appears in the manage list. Other dashboards get
                                                                                    // null.
                                                                                    model_dashboard.Permissions = dashboardsmanage.Any(x => x == dashboard.Guid) ? new Permission[] { new Permission() { Allowed = true, Key = "UpdateDashboard" }, new Permission() { Allowed = true, Key = "DeleteDashboard" } } : null;
                                                                                }

                                                                                return model_dashboard;
                                                                            })
                                                                            .ToArray();
                                            }

                                            return model_group;
                                        }).ToArray();


                    }
                    // Each hub is returned fully built, and the outer ToArray runs all the
                    // deferred queries now, so the response holds plain arrays.
                    return model_hub;
                }).ToArray();
            }

            //// track performance counter
            this._perf.Get("ManifestAvgGenTime").IncrementBy(sw.ElapsedTicks);
            // Pairs with the tick total added just above: each request adds its Stopwatch ticks
            // and increments this base count by one, so dividing total by count gives the mean
            // generation time. Stopwatch ticks follow Stopwatch.Frequency rather than
            // 100-nanosecond units.
            this._perf.Get("ManifestAvgGenTimeBase").Increment();

            // The same response shape is returned for every device. Properties for the full client
            // stay null when they do not apply.
            return res;
        }
    }
}
