/*
 * Defines the data shapes the viewer controllers exchange: tile groups for the dashboard list, a
 * KPI with its related content, token-based request types, a cached manifest record and the login
 * form. Constructors start each collection as an empty list rather than null. LoginRequest is
 * filled by LoginRequestModelBinder, not by default binding.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http.ModelBinding;
using Velrania.Server.WebViewer.ModelBinders;
using Velrania.Shared.Models.Dto;
using Newtonsoft.Json;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebViewer.Controllers
{
    /// <summary>
    /// The top-level payload, with dashboard groups and KPI groups kept in separate lists.
    /// </summary>
    public class JsonData
    {
        public List<TileGroupDto> DashboardGroups { get; set; }
        public List<TileGroupDto> KpiGroups { get; set; }
        public JsonData()
        {
            DashboardGroups = new List<TileGroupDto>();
            KpiGroups = new List<TileGroupDto>();
        }
    }

    /// <summary>
    /// A main KPI together with its related dashboards and KPIs, plus an optional culture that
    /// starts as null.
    /// </summary>
    public class RelatedContentJsonData
    {
        public KpiTileDto MainKpi { get; set; }
        public List<DashboardTileDto> RelatedDashboards { get; set; }
        public List<KpiTileDto> RelatedKpis { get; set; }
        public string Culture { get; set; }

        public RelatedContentJsonData()
        {
            RelatedDashboards = new List<DashboardTileDto>();
            RelatedKpis = new List<KpiTileDto>();
            Culture = null;
        }
    }

    public class TileGroupDto
    {
        public string Hub { get; set; }
        /// <summary>
        /// Typed as TileDto, so one group can hold both DashboardTileDto and KpiTileDto items.
        /// </summary>
        public List<TileDto> Items { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public TileGroupDto()
        {
            Items = new List<TileDto>();
        }

        public string Culture { get; set; }

    }

    public class TileDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public TileDto()
        {

        }
    }

    public class DashboardTileDto : TileDto
    {
        public string Link { get; set; }
        public string Thumbnail { get; set; }
        public string Style { get; set; }
        public string TileColor { get; set; }
        public string TitleColor { get; set; }
        public DashboardTileDto()
        {

        }
    }

    public class KpiTileDto : TileDto
    {
        /// <summary>
        /// Status and Trend are nullable, so a missing value stays distinct from zero.
        /// </summary>
        public int? Status { get; set; }
        public string Goal { get; set; }
        public string Visualization { get; set; }
        public string ValueFormat { get; set; }
        public string Value { get; set; }
        public int? Trend { get; set; }
        public IEnumerable<double> TrendSet { get; set; }
        public string RelatedLocation { get; set; }

        public KpiTileDto()
        {

        }
    }

    public class DashboardListRequest 
    {
        public String token { get; set; }
    }

    public class DashboardRequest 
    {
        public String token { get; set; }
        public string guid { get; set; }
        public String style { get; set; }
    }

    /// <summary>
    /// Pairs a manifest with the user it belongs to and the time it was stamped.
    /// </summary>
    public class ManifestCacheItem
    {
        public string UserId { get; set; }
        public DateTime TimeStamp { get; set; }
        public Object Manifest { get; set; }
    }


    /// <summary>
    /// Bound from the form body by LoginRequestModelBinder instead of the default Web API binder.
    /// </summary>
    [ModelBinder(typeof(LoginRequestModelBinder))]
    public class LoginRequest 
    {
        public String user { get; set; }
        /// <summary>
        /// The password is held as a SecureString, converted by the binder from the posted text.
        /// </summary>
        public System.Security.SecureString password { get; set; }
    }
}
