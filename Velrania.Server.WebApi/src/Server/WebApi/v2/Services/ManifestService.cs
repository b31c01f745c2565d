/*
 * Builds the per-user manifest. One call to GetManifestItems returns a dictionary of the hubs,
 * dashboard groups, dashboards, themes and KPIs the caller may see, and the code nests these flat
 * arrays into a tree of hubs, then groups, then dashboards by matching hub and group ids. The
 * device type decides how much is added: only when it equals full are the publish and manage id
 * lists requested, and only then are edit URIs, language and Permission entries filled. The KPI
 * format decides whether each KPI carries raw Properties or mapped display values. The whole
 * response is built inside a lambda passed to Cached, keyed by caller, device and format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceInterface;
using ServiceStack.Common.Web;
using ServiceStack.Common.Utils;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Indexes;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.Core.Dto;
using Velrania.Server.WebApi.Extensions;

namespace Velrania.Server.WebApi.v2.Services
{
    [TokenRequestFilter]
    public class ManifestService : Service
    {
        private readonly IDashboardManifestService _manifests;
        private readonly IAuthorizationService _auth;

        private readonly IMappingEngine _mapper;
        private readonly ICacheClient _cache;

        public ManifestService(IDashboardManifestService manifests, IAuthorizationService auth, IMappingEngine mapper, ICacheClient cache)
        {
            _manifests = manifests;
            _auth = auth;

            _mapper = mapper;
            _cache = cache;
        }

        /// <summary>
        /// Retrieves all hubs, groups, and dashboards (manifest) that the session user is allowed to access. 
        /// If device type is full dashborad data sources will be included.
        /// </summary>
        /// <param name="request">A manifest request object</param>
        /// <returns>A <see cref="ManifestResponse"/> object</returns>
        /// <remarks>
        /// Session authentication is required for this service. The results will be limited to the amount of hubs, groups, and dashboards the user is authorized to view.
        /// </remarks>
        public object Get(ManifestRequest request)
        {
            var execid = Request.GetExecutionIdentity();

            // The device type is read with android, ios and web passed in, but the rest of the
            // method only tests whether the result equals full.
            var device = Request.GetDeviceType("android", "ios", "web");

            var kpiformat = (Request as Velrania.Server.WebApi.v2.RestServiceRequest).GetRequestFormat(request);

            // The key holds the caller, device and format, for example
            // manifest-user/42?device=full&kpiformat=dictionary; no other request value enters it.
            return new Func<ManifestResponse>(() =>
            {
                var response = new ManifestResponse();
                // The avatar path strips the user/ prefix from the execution identity, so user/42
                // gives /api2/user/42/avatar?size=.
                response.AvatarLocation = string.Format("/api2/user/{0}/avatar?size=", execid.Replace("user/", ""));
                response.ActivityLocation = "/api2/activity?entity=&before=&after=&max=20";

                // The second argument asks for the extra full-device lists, and the result is read
                // as a dictionary keyed by entity kind.
                var items = _manifests.GetManifestItems(execid, device == "full") as Dictionary<string, object>;

                // When the Hubs entry is null nothing else is read, and the response keeps only
                // its avatar and activity locations.
                if (items["Hubs"] != null)
                {
                    // Each entry is cast with as, so an entry of another type comes through as
                    // null.
                    var hubs = items["Hubs"] as HubDto[];
                    var groups = items["DashboardGroups"] as DashboardGroupDto[];
                    var dashboards = items["Dashboards"] as Velrania.Server.Core.Dashboard[];
                    var themes = items["Themes"] as AssetDto[];
                    var kpis = items["Kpis"] as KpiDto[];

                    // These id lists are only read for full devices and are null otherwise; every
                    // use of them below sits inside a device == full check.
                    var hubspublish = device == "full" ? items["HubsPublish"] as string[] : null;
                    var hubsmanage = device == "full" ? items["HubsManage"] as string[] : null;
                    var dashboardsmanage = device == "full" ? items["DashboardsManage"] as string[] : null;

                    // A theme with no hub id is the instance-wide theme. A second hub-less theme
                    // would make SingleOrDefault throw.
                    var theme = themes.SingleOrDefault(x => x.HubId == null);
                    if (theme != null)
                    {
                        response.Theme = new Theme()
                        {
                            Location = string.Format("/api2/asset/item?&id={0}&key=", theme.Id),
                            Name = theme.Name,
                            Modified = theme.Modified
                        };
                    }

                    // Each hub becomes a v2 Hub with its activity link, and its KPI groups and
                    // groups are filled by filtering the flat arrays on the hub id.
                    response.Hubs = hubs
                        .Select(hub =>
                        {
                            var hubentry = new Velrania.Shared.Models.Dto.v2.Hub()
                            {
                                Id = hub.Id,
                                Name = hub.Name,
                                ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", hub.Id),
                            };

                            // Full devices also get data and asset browse links for the hub.
                            if (device == "full")
                            {
                                hubentry.DataBrowseLocation = string.Format("/api2/data/browse?hub={0}", hub.Id);
                                hubentry.AssetBrowseLocation = string.Format("/api2/asset/browse?hub={0}", hub.Id);

                                // Managing a hub grants the CrudDashboardGroup permission; without
                                // it Permissions is null rather than an empty array.
                                hubentry.Permissions = hubsmanage.Any(x => x == hub.Id) 
                                ? new Permission[] { 
                                    new Permission() { 
                                        Allowed = true, 
                                        Key = "CrudDashboardGroup" 
                                    } 
                                }
                                : null;
                            }

                            // A hub may carry its own theme, matched by hub id, and as with the
                            // global theme at most one may match.
                            var theme2 = themes.SingleOrDefault(x => x.HubId == hub.Id);
                            if (theme2 != null)
                            {
                                hubentry.Theme = new Theme()
                                {
                                    Location = string.Format("/api2/asset/item?&id={0}&key=", theme2.Id),
                                    Name = theme2.Name,
                                    Modified = theme2.Modified
                                };
                            }

                            // KpiGroups is only set when the hub has KPIs, so a hub without any
                            // keeps it null.
                            if (kpis.Where(x => x.HubId == hub.Id).Count() > 0)
                            {
                                // KPIs are grouped by an anonymous object of group id, name, index
                                // and culture, which compares by value. Two KPIs in group g1 with
                                // cultures en-US and de-DE therefore land in two KpiGroups that
                                // share the id g1.
                                hubentry.KpiGroups = kpis
                                    .Where(x => x.HubId == hub.Id)
                                    .GroupBy(x => new { Id = x.GroupId, Name = x.GroupName, Index = x.GroupIndex, Culture = x.Culture })
                                    .Select(x => new KpiGroup()
                                    {
                                        Name = x.Key.Name,
                                        Id = x.Key.Id,
                                        Index = x.Key.Index,
                                        Culture = x.Key.Culture,
                                        Items = x
                                        .Select(k =>
                                        {
                                            // Every KPI entry gets its id, name, index and both
                                            // links, which are the same in either format.
                                            var kpi = new Kpi();
                                           
                                            kpi.Id = k.Id;
                                            kpi.Name = k.Name;
                                            kpi.Index = k.Index;
                                          
                                            // RelatedLocation points at the single-KPI endpoint
                                            // with this hub, this KPI group and the current
                                            // format, in the same shape KpiService builds for its
                                            // children.
                                            kpi.RelatedLocation = string.Format("/api2/kpi?id={0}&hubid={1}&groupid={2}&kpiformat={3}", k.Id, hub.Id, x.Key.Id, kpiformat);
                                            kpi.ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", k.Id);

                                            // Dictionary format copies only the raw Properties.
                                            // Otherwise the DTO is mapped through AutoMapper and
                                            // just its display fields are copied onto the entry.
                                            if (kpiformat == KpiResponseFormat.dictionary.ToString())
                                            {
                                                kpi.Properties = k.Properties;
                                            }
                                            else
                                            {
                                                var kpi2 = _mapper.Map<KpiDto, Kpi>(k);
                                                kpi.Goal = kpi2.Goal;
                                                kpi.Status = kpi2.Status;
                                                kpi.Trend = kpi2.Trend;
                                                kpi.TrendSet = kpi2.TrendSet;
                                                kpi.Value = kpi2.Value;
                                                kpi.ValueFormat = kpi2.ValueFormat;
                                                kpi.Visualization = kpi2.Visualization;
                                            }

                                            return kpi;
                                        })
                                        .ToArray()
                                    }).ToArray();
                            }

                            // Groups are matched to hubs by HubId, and Groups stays null for a hub
                            // with none.
                            if (groups.Where(x => x.HubId == hub.Id).Count() > 0)
                            {
                                hubentry.Groups = groups
                                    .Where(x => x.HubId == hub.Id)
                                    .Select(group =>
                                    {
                                        var groupentry = new Velrania.Shared.Models.Dto.v2.Group()
                                        {
                                            Id = group.Id,
                                            Name = group.Name,
                                            Index = group.Index
                                        };

                                        if (device == "full")
                                        {
                                            // Publishing is granted per hub, so every group of a
                                            // hub listed in hubspublish gets the same
                                            // PublishDashboard permission.
                                            groupentry.Permissions = hubspublish.Any(x => x == hub.Id)
                                            ? new Permission[] { 
                                                new Permission() { 
                                                    Allowed = true, 
                                                    Key = "PublishDashboard" 
                                                } 
                                            }
                                            : null;
                                        }

                                        // Dashboards attach to the group whose id equals their
                                        // DashboardGroupId. A dashboard whose group belongs to no
                                        // returned hub never appears in the response.
                                        if (dashboards.Where(x => x.DashboardGroupId == group.Id).Count() > 0)
                                        {
                                            groupentry.Dashboards = dashboards
                                                .Where(x => x.DashboardGroupId == group.Id)
                                                .Select(dashboard =>
                                                {
                                                    // Accent is parsed from text with bool.Parse, so
                                                    // null becomes false and any text other than true or
                                                    // false throws. A null style falls back to Default,
                                                    // and every URI identifies the dashboard by its
                                                    // Guid.
                                                    var dashboardentry = new Velrania.Shared.Models.Dto.v2.Dashboard()
                                                    {
                                                        Accent = dashboard.Accent != null ? bool.Parse(dashboard.Accent) : false,
                                                        Id = dashboard.Guid,
                                                        Index = dashboard.Index,
                                                        Name = dashboard.Name,
                                                        Style = dashboard.StyleName != null ? dashboard.StyleName : "Default",
                                                        TileColor = dashboard.TileColor,
                                                        TitleColor = dashboard.TitleColor,
                                                        Hidden = dashboard.Hidden,
                                                        ThumbnailUri = string.Format("/api2/dashboard/thumbnail?guid={0}&size=", dashboard.Guid),
                                                        ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", dashboard.Guid),
                                                    };

                                                    if (device == "full")
                                                    {
                                                        // Full devices also get the language, which defaults
                                                        // to en-US when null, and the URIs for data sources,
                                                        // definition and assets.
                                                        dashboardentry.Language = dashboard.Language != null ? dashboard.Language : "en-US";
                                                        dashboardentry.DataSourcesUri = string.Format("/api2/dashboard/datasources?guid={0}", dashboard.Guid);
                                                        dashboardentry.DefinitionUri = string.Format("/api2/dashboard/definition?guid={0}", dashboard.Guid);
                                                        dashboardentry.AssetsUri = string.Format("/api2/dashboard/assets?guid={0}", dashboard.Guid);
                                                       
                                                        // Managing a dashboard, matched on its Guid, grants
                                                        // UpdateDashboard and DeleteDashboard together.
                                                        dashboardentry.Permissions = dashboardsmanage.Any(x => x == dashboard.Guid)
                                                            ? new Permission[] { 
                                                            new Permission() { 
                                                                Allowed = true, 
                                                                Key = "UpdateDashboard" 
                                                            },
                                                            new Permission() { 
                                                                Allowed = true, 
                                                                Key = "DeleteDashboard" 
                                                            }
                                                        }
                                                            : null;
                                                    }

                                                    return dashboardentry;
                                                }).ToArray();
                                        }

                                        return groupentry;
                                    })
                                    .ToArray();
                            }

                            return hubentry;
                        }).ToArray();


                }

                return response;

            }).Cached("manifest-" + execid + "?device=" + device + "&kpiformat=" + kpiformat, _cache);
        }
    }

}
