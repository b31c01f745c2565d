/*
 * Serves the control-panel pages and JSON endpoints that manage KPI groups and KPIs in a hub, and
 * hands storage and query work to injected services. Every action reads the caller's id from the
 * CustomIdentity on User.Identity, and most build the hub id by prefixing "hub/" to the route id.
 * Listing actions get colon-delimited "id:name:index" strings from the KPI service, turn them into
 * DTOs with ParseGroup and ParseKpi, and sort them by Index. Saving sends each view's form
 * dictionary through ParseDataView into a KpiDto before the KPI is created or updated. Preview
 * actions run a connection's query and return the result as text or as an HTML table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using AutoMapper;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Indexes;
using System.Web;
using System.Web.Mvc;
using System.Data;

namespace Velrania.Server.ControlPanel.Controllers
{
  /// <summary>
  /// Every action needs an authorized user, and responses are marked not to be stored; several GET
  /// actions below carry their own OutputCache with a one-second duration.
  /// </summary>
  [VelraniaAuthorize]
  [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
  public class KpisController : Controller
  {
    /// <summary>
    /// The services are assigned once in the constructor and never replaced. KPI groups are handled
    /// as data connections, so a group is loaded through _kpi.LoadGroup or _data.LoadConnection and
    /// comes back as a DataConnectionDto.
    /// </summary>
    private readonly IUserService _user;
    private readonly IHubService  _hubs;
    private readonly IAuthorizationService _authorization;
    private readonly IInstanceService _instance;
    private readonly IDataService _data;
    private readonly IKpiService _kpi;
    private readonly IDashboardGroupService _dashboardGroup;
    private readonly IDashboardService _dashboard;
    private readonly IMappingEngine _mapper;
    private readonly IAuthenticationTokenService _authToken;

    private string _delimiter = @"\{z1x2c3v4\}";

    public KpisController(IUserService user, 
          IHubService hub,
          IAuthorizationService authorization,
          IInstanceService instance,
          IDataService data,
          IKpiService kpi,
          IDashboardGroupService dashboardGroup,
          IDashboardService dashboard,
          IMappingEngine mapper,
          IAuthenticationTokenService authToken)
    {
      _user = user;
      _hubs = hub;
      _authorization = authorization;
      _instance = instance;
      _data = data;
      _kpi = kpi;
      _dashboardGroup = dashboardGroup;
      _dashboard = dashboard;
      _mapper = mapper;
      _authToken = authToken;
    }

    /// <summary>
    /// TempData is kept by a cookie-backed provider tied to the current user's id, so values such
    /// as the IsKPIGroup flag survive a redirect. If the identity is not a CustomIdentity, the cast
    /// gives null, reading Id throws, and the default provider is used instead.
    /// </summary>
    protected override ITempDataProvider CreateTempDataProvider()
    {
      try {
        return new CookieTempDataProvider(_mapper, _hubs, (User.Identity as CustomIdentity).Id);
      }
      catch {
        return base.CreateTempDataProvider();
      }
    }

    /// <summary>
    /// GET: {url}/Kpis/Page/{id}
    /// </summary>
    [HttpGet]
    [HubEnforce]
    public ActionResult Index(string id)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var admin = currentId == "user/1";
      var currentHubId = "hub/" + id;
      var model = new List<KpiGroup>();

      // Two levels are read: one Browse call lists the hub's groups, then one Browse per group
      // lists its KPIs, so a hub with N groups costs N+1 service calls. A result that is not a
      // string array leaves the model empty.
      var results = _kpi.Browse(currentId, currentHubId, null);
      if (results is string[]) {
        var arr = results as string[];
        foreach (var raw in arr) {
          var group = ParseGroup(raw, currentHubId, null);
          if (group == null) {
            continue;
          }

          // Passing the group id as the third argument lists the KPIs directly in that group. If
          // the call returns anything other than a string array, the group keeps the empty KPI
          // list that ParseGroup gave it.
          var gResults = _kpi.Browse(currentId, currentHubId, group.Id);
          if (gResults is string[]) {
            var gArr = gResults as string[];
            var kpis = new List<KpiDto>();
            foreach (var graw in gArr) {
              var kpi = ParseKpi(graw, null, group.Id);
              if (kpi == null) {
                continue;
              }

              kpis.Add(kpi);
            }

            group.KPIs = kpis;
          }

          //order the KPIs by .Index
          group.KPIs = group.KPIs.OrderBy(o => o.Index);                  

          model.Add(group);
        }
      }

      //order the groups by .Index
      model = model.OrderBy(o => o.Index).ToList();

      return View(model);
    }

    /// <param name="id">hubId</param>
    [HubEnforce]
    [HttpGet]
    public ActionResult KPI(string id, string kpiId, string groupId)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var admin = currentId == "user/1";
      var currentHubId = "hub/" + id;
      var model = new KpiModel();
     
      //load this kpi
      var result = _kpi.Load(currentId, groupId, kpiId);
      // A failed load returns something other than a KpiDto, and the user is sent back to the
      // hub's group list.
      if (!(result is KpiDto)) {
        return RedirectToAction("Index", new { id = id });
      }
      model.KPI = result as KpiDto;

      //try to grab it's parent (if any)
      model.ParentName = "KPI Groups";
      // A KPI without a parent keeps the "KPI Groups" heading, and so does one whose parent fails
      // to load.
      if (!string.IsNullOrEmpty(model.KPI.ParentId))
      {
        var parentResult = _kpi.Load(currentId, groupId, model.KPI.ParentId);
        if (parentResult is KpiDto) {
          model.ParentName = (parentResult as KpiDto).Name;
        }
      }

      //get any sub kpis
      var subResults = _kpi.Browse(currentId, currentHubId, kpiId);
      // Browsing with this KPI's own id as the third argument lists its children; each child gets
      // this KPI as ParentId and the same group. If Browse fails, SubKPIs keeps the model's
      // default.
      if (subResults is string[])
      {
        var arr = subResults as string[];
        var kpis = new List<KpiDto>();

        foreach (var raw in arr) {
          var kpi = ParseKpi(raw, kpiId, groupId);
          if (kpi == null) {
            continue;
          }

          kpis.Add(kpi);
        }

        model.SubKPIs = kpis.OrderBy(x => x.Index);
      }
            
      return View(model);
    }

    /// <summary>
    /// GET:   {hostname}/Kpis/NewKpiGroup/{id}
    /// </summary>
    [HttpGet]
    [OutputCache(Duration = 1)]
    public ActionResult NewKpiGroup(string id, string type, string provider)
    {
      // The flag travels in TempData across the redirect so that the next request,
      // DataSourceEdit's NewDataConnection, can read it.
      TempData["IsKPIGroup"] = true;
      return RedirectToAction("NewDataConnection", "DataSourceEdit", new { id = id, type = type, provider = provider });
    }

        
    /// <summary>
    /// GET: {hostname}/Kpis/NewKpi
    /// </summary>
    [HttpGet]
    [OutputCache(Duration=1)]
    public ActionResult NewKpi(string groupId, string parentId)
    {
      var currentId = (User.Identity as CustomIdentity).Id;

      var model       = new EditKpiModel();
      // A new KPI starts with only its group and an optional parent. FinishKpi creates rather than
      // updates when no kpiId is posted.
      model.KPI       = new KpiDto() { GroupId = groupId, ParentId = parentId };
      model.FinalizeText = "Create";

      // The group id is also a data connection id; the connection's DataConnectionDto is what the
      // edit view receives as Group.
      var result      = _data.LoadConnection(currentId, groupId);
      if (!(result is DataConnectionDto)) {
        return Content("There was a problem retrieving that KPI Group.");
      }
      model.Group = result as DataConnectionDto;
                
      return PartialView("EditKpi", model);
    }

    /// <summary>
    /// Gets data from a dataconnection's first data item
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public JsonResult Preview(string id, string name, string groupId, Dictionary<string, string> properties)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var currentHubId = "hub/" + id;

      // The group's connection supplies the data type and connection id for a temporary view built
      // from the posted properties. If the group cannot be loaded, the response is an empty
      // string.
      var r = _kpi.LoadGroup(currentId, groupId);
      if (!(r is DataConnectionDto)) {
        return Json("");
      }
      var g = r as DataConnectionDto;

      var viewDto = new DataViewDto() {
        DataType = g.DataType,
        DataConnectionId = g.Id,
        Properties = properties,
        KpiId = ""
      };

      var result = _data.RequestViewResults(currentId, currentHubId, viewDto);
      if (result is DataItem[]) {
        var items = (DataItem[])result;
        // For trendset, each item's rows are flattened into one comma-joined line with quotes
        // removed, e.g. data "\"Month\"\r\n5\r\n7\r\n" gives Month,5,7. Blank lines are skipped,
        // and the flattened items are appended with no separator between them.
        if (name.ToLower() == "trendset") {
          if (items.Any()) {
            var final = new StringBuilder();

            foreach (var item in items) {
              var lines = Regex.Split(item.Data, "\r\n");
              var csv   = "";
              csv += lines.First();
              foreach (var line in lines.Skip(1)) {
                if (string.IsNullOrEmpty(line))
                  continue;


                csv += "," + line;
              }
              final.Append(csv.Replace("\"", ""));
            }

            return Json(final.ToString());
          }
          return Json("No data.");
        } else {
          if (items.Any()) {
            // Other views read only the first item. Quotes are stripped, then the first line is
            // tried as a number and after it the second, so a header row is tolerated, e.g.
            // "Total\r\n42" parses to 42.
            var lines = Regex.Split(items.First().Data.Replace("\"", ""), "\r\n");
            double d;
            var isNumeric = double.TryParse(lines[0], out d);
            // For value, a non-numeric result is still returned as its first line of text. Any
            // other name needs a number and otherwise gets an explanatory message.
            if (name.ToLower() == "value")
            {
              if (!isNumeric && lines.Count() > 1) {
                isNumeric = double.TryParse(lines[1], out d);
              }
              return Json(isNumeric ? d.ToString() : lines[0]);
            }
            else
            {
              if (!isNumeric && lines.Count() > 1) {
                isNumeric = double.TryParse(lines[1], out d);
              }

              if (isNumeric)
                return Json(d);
              else 
                return Json("Unable to parse; '" + items.First().Data + "' is not a usable value.");
            }
          }
          return Json("No data.");
        }
      }
                
      // Here result is not a DataItem array, so its text is reported instead.
      return Json("Unable to parse; " + result.ToString());
    }

    /// <summary>
    /// POST: {hostname}/Kpis/PreviewQuery
    /// </summary>
    [ValidateAntiForgeryToken]
    [HttpPost]
    public JsonResult PreviewQuery(string id, string name, string groupId, Dictionary<string, string> properties)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var currentHubId = "hub/" + id;

      var r = _kpi.LoadGroup(currentId, groupId);
      if (!(r is DataConnectionDto)) {
        return Json("");
      }
      var g = r as DataConnectionDto;

      var viewDto = new DataViewDto() {
        DataType = g.DataType,
        DataConnectionId = g.Id,
        Properties = properties,
        KpiId = null
      };

      var result = _data.RequestViewResults(currentId, currentHubId, viewDto);
      if (result is DataItem[]) {
        var items = (DataItem[])result;
        var retVal = new StringBuilder();
        // At most 20 data rows per item are serialized, and at most 20 are rendered.
        var maxRows = 20;

        if (items.Any())
        {
          foreach (var item in items)
          {
            // Each item's Data is JSON. If any item fails to deserialize, the whole response
            // becomes the failure message and tables already built are discarded.
            var dt = DataUtil.DeserializeFromJson(item.Data);
            if (dt == null)
              return Json("<p class=\"failed\">Data preview failed.</p>");

            var csvTxt = DataUtil.SerializeToCsv(dt, 0, maxRows);
            // The CSV may use CRLF or bare LF line endings; the separator is chosen by looking for
            // CRLF anywhere in the text.
            var lines = csvTxt.Contains("\r\n") 
              ? Regex.Split(csvTxt, "\r\n") 
              : Regex.Split(csvTxt, "\n");

            // The header row gets an empty leading cell that sits above the row-number column, and
            // data rows are numbered from 1. When there are several items, their tables are
            // appended one after another.
            var ret = "<div class=\"container\"><table>";

            //Header Row
            ret += "<thead><tr><td></td>" 
              + CSVToCells(lines.First()) + "</tr></thead>";

            //All other rows
            ret += "<tbody>";
            int ctr = 1;
            // Skip(1) drops the header line, and Take caps the rows at maxRows even if the
            // serializer returned more.
            foreach (var line in lines.Skip(1).Take(maxRows)) {
              ret += "<tr><td>" + ctr.ToString() + "</td>" 
                + CSVToCells(line) + "</tr>";
              ctr++;
            }
            ret += "</tbody>";

            ret += "</table></div>";

            retVal.Append(ret);              
          }

          return Json(retVal.ToString());
        }
        return Json("<p class=\"failed\">No records returned.</p>");
      }
                
      return Json("<p class=\"failed\">Data preview failed.</p>");       
    }

    /// <summary>
    /// Splits one CSV line into table cells. The pattern matches, at the start or after each comma,
    /// either a quoted field that may contain commas and doubled quotes, or a run of non-comma
    /// characters. Each match has its leading comma trimmed and every quote removed, so a doubled
    /// quote vanishes, and the text is HTML-encoded. Example: a,"b,c",,d yields the cells a, b,c,
    /// an empty cell and d.
    /// </summary>
    private string CSVToCells(string input)
    {
      var retVal = "";
      const string CSVParser = "(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)";
      var regex = new Regex(CSVParser, RegexOptions.Compiled);

      var matches = regex.Matches(input);
      foreach (Match match in matches)
      {
        retVal += "<td>" + HttpUtility.HtmlEncode(match.Value.TrimStart(',').Replace("\"", string.Empty))
          + "</td>";
      }
      return retVal;
    }

    /// <summary>
    /// A name clashes only with another KPI that Browse lists in the same group. The comparison is
    /// exact and case-sensitive, and the KPI being edited is excluded by id. On create, kpiId
    /// matches no listed id, so any KPI with that name counts. If Browse fails, no clash is
    /// reported.
    /// </summary>
    private bool IsNameTaken(string name, string kpiId, string groupId, string hubId)
    {
      var currentId = (User.Identity as CustomIdentity).Id;

      var bResult = _kpi.Browse(currentId, hubId, groupId, false);
      if (bResult is string[]) {
        var arr = bResult as string[];
        foreach (var i in arr) {
          var k = ParseKpi(i, null, groupId);
          if (k == null) {
            continue;
          }

          if (k.Name == name && k.Id != kpiId) {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// POST: {hostname}/KPIs/FinishKPI/{id}?parentId={id}
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public JsonResult FinishKpi(
      string id,
      string kpiId,
      string name,
      string groupId,      
      string parentId,
      string dataType,
      Dictionary<string, string> properties,
      Dictionary<string, string> goal,
      Dictionary<string, string> value,
      Dictionary<string, string> status,
      Dictionary<string, string> trend,
      Dictionary<string, string> trendset
      )
    {
      var currentId   = (User.Identity as CustomIdentity).Id;
      var currentHubId = "hub/" + id;

      // An empty parent from the form is stored as null, so a top-level KPI has no ParentId.
      parentId = string.IsNullOrEmpty(parentId) ? null : parentId;

      //make sure name isn't already taken
      var isTaken = IsNameTaken(name, kpiId, groupId, currentHubId);
      if (isTaken) {
        return Json("KPI name already exists. Please choose a new name.");
      }
            
      // An empty kpiId means create. Otherwise the stored KPI is loaded and edited in place.
      if (string.IsNullOrEmpty(kpiId))
      {
        //create a new KPI
        var kpi = new KpiDto {
          Name        = name,
          ParentId    = parentId,
          GroupId     = groupId,
          Properties  = properties
        };
        // Each of the five view dictionaries becomes a DataViewDto keyed by its view name.
        // ParseDataView returns null for a view that is switched off or missing fields, and such
        // views are left out.
        var views = new Dictionary<string, DataViewDto>();
        var tempGoal = ParseDataView(dataType, goal);
        if (tempGoal != null) {
          views.Add("Goal", tempGoal);
        }
        var tempValue = ParseDataView(dataType, value);
        if (tempValue != null) {
          views.Add("Value", tempValue);
        }   
        var tempStatus = ParseDataView(dataType, status);
        if (tempStatus != null) {
          views.Add("Status", tempStatus);
        }
        var tempTrend = ParseDataView(dataType, trend);
        if (tempTrend != null) {
          views.Add("Trend", tempTrend);
        }
        var tempTrendSet = ParseDataView(dataType, trendset);
        if (tempTrendSet != null) {
          views.Add("TrendSet", tempTrendSet);
        }

        kpi.Views = views;
        
        // The service returns a string only to report a problem, and that string is passed back as
        // the JSON message; any other result counts as success.
        var result = _kpi.CreateKpi(currentId, currentHubId, kpi);
        if (result is string) {
          return Json(result as string);
        }
      }
      else
      {
        // Reloading the KPI means fields not posted here, such as Index and ParentId, keep their
        // stored values. Only Name, Properties and Views are replaced.
        var result = _kpi.Load(currentId, groupId, kpiId);
        if (!(result is KpiDto)) {
          return Json("Unable to find KPI; update cancelled.");
        }
        var kpiREAL = result as KpiDto;

        //update properties
        kpiREAL.Properties = properties;
        kpiREAL.Name = name;

        //update dataviews
        var views = new Dictionary<string, DataViewDto>();
        var tempGoal = ParseDataView(dataType, goal);
        if (tempGoal != null) {
          views.Add("Goal", tempGoal);
        }
        var tempValue = ParseDataView(dataType, value);
        if (tempValue != null) {
          views.Add("Value", tempValue);
        }
        var tempStatus = ParseDataView(dataType, status);
        if (tempStatus != null) {
          views.Add("Status", tempStatus);
        }
        var tempTrend = ParseDataView(dataType, trend);
        if (tempTrend != null) {
          views.Add("Trend", tempTrend);
        }
        var tempTrendSet = ParseDataView(dataType, trendset);
        if (tempTrendSet != null) {
          views.Add("TrendSet", tempTrendSet);
        }

        // Views are replaced as a whole, so a view turned off in the form is removed from the KPI
        // rather than kept.
        kpiREAL.Views = views;

        var updateResult = _kpi.UpdateKpi(currentId, currentHubId, kpiREAL);
        if (updateResult is string) {
          return Json(updateResult as string);
        }
      }

      // An empty string tells the caller that the save succeeded.
      return Json("");
    }
   
    [ValidateAntiForgeryToken]
    [HttpPost]
    public JsonResult DeleteKpi(string hubId, string groupId, string kpiId, string name)
    {
      var currentId = (User.Identity as CustomIdentity).Id;

      // The KPI is loaded first because the service's delete takes the full KpiDto. A null or
      // empty result from DeleteKpi means success.
      var r = _kpi.Load(currentId, groupId, kpiId);
      if (!(r is KpiDto)) {
        return Json("There was a problem deleting KPI.");
      }

      var result = _kpi.DeleteKpi(currentId, hubId, r as KpiDto);
      if (result != null && result.ToString() != "") {
        return Json("There was a problem deleting KPI; " + result.ToString());
      }
      return Json("");
    }

    [ValidateAntiForgeryToken]
    [HttpPost]
    public JsonResult DeleteGroup(string hubId, string groupId, string name)
    {
      var currentId = (User.Identity as CustomIdentity).Id;      

      // The group is deleted by id with no prior load; any non-empty result text is reported as
      // the failure reason.
      var result = _kpi.DeleteGroup(currentId, hubId, groupId);
      if (result != null && result.ToString() != "") {
        return Json("There was a problem deleting group; " + result.ToString());
      }
      return Json("");
    }

    /// <summary>
    /// GET: /Kpis/{hubId}/Edit/{id}
    /// </summary>
    [HttpGet]
    [OutputCache(Duration=1)]
    public ActionResult EditKpi(string id, string groupId, string kpiId)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var currentHubId = "hub/" + id;

      var model       = new EditKpiModel();
      var result = _kpi.Load(currentId, groupId, kpiId);
      if (!(result is KpiDto)) {
        return Content("There was a problem retrieving that KPI.");
      }
      model.KPI = result as KpiDto;
      //convert crontab to local
      foreach (var i in model.KPI.Views) {
        // Each stored view's crontab goes through the same converter that ParseDataView uses on
        // save, but with the flag set to true rather than false, before the form shows it.
        i.Value.Crontab = CronUtils.ConvertCronToUTC(i.Value.Crontab, true);
      }

      // Both the KPI and its group's connection must load; if either fails, a plain error text
      // replaces the partial view.
      var treeResult = _data.LoadConnection(currentId, groupId);
      if (!(treeResult is DataConnectionDto)) {
        return Content("There was a problem retrieving that KPI Group.");
      }
      model.Group = treeResult as DataConnectionDto;
                
      model.FinalizeText = "Update";
      return PartialView("EditKpi", model);
    }

    /// <summary>
    /// GET: /Kpis/{hubId}/EditRelatedDashboards/{id}
    /// </summary>
    [HttpGet]
    [OutputCache(Duration = 1)]
    public ActionResult RelatedDashboards(string id, string groupId, string kpiId)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var currentHubId = "hub/" + id;

      var model           = new RelatedDashboardsModel();
      model.RelatedDashboards = new List<DashboardInfoDto>();

      //store token inside TempData. (to preserve token between refreshes/page transitions)
      string currentAuthToken = _authToken
          .Generate((User.Identity as CustomIdentity).Name);
      // A token is generated from the user's name on every request and embedded in each dashboard
      // URL below. A null token is not stored in TempData, but it is still passed on to
      // GetUrlForDashboard.
      if (currentAuthToken != null)
      {
          TempData["CurrentAuthToken"] = currentAuthToken;
      }

      //get all dashboard groups
      var dashboardGroups = _dashboardGroup.GetGroupsInHub(currentId, currentHubId);
      // The Select is lazy. Each group's dashboards are fetched, ordered by Index and given viewer
      // URLs only when the view enumerates AvailableDashboards, and again on every later
      // enumeration.
      var list = dashboardGroups.Select(x =>
          new GroupAndDashboards()
          {
              Group = x,
              Dashboards = _dashboard.GetDashboardInfosInGroup(currentId, x.Id).OrderBy(y => y.Index)
                  .Select(z => new MyDashboardInfoDto() 
                  {
                      DashboardGroupId = z.DashboardGroupId,
                      Description = z.Description,
                      Guid = z.Guid,
                      Hidden = z.Hidden,
                      Id = z.Id,
                      Index = z.Index,
                      Name = z.Name,
                      Url = GetUrlForDashboard(z.Guid, z.DefinitionVersion, currentAuthToken)
                  })
                  
          });
      model.AvailableDashboards = list;

      //get all dashboards in use by this KPI
      var loadResult = _kpi.Load(currentId, groupId, kpiId);
      // The available-dashboards query is built before the KPI is checked, but because it is lazy,
      // nothing is fetched when the KPI is invalid.
      if (!(loadResult is KpiDto)) {
        return Content("Invalid KPI.");
      }
      model.KPI = loadResult as KpiDto;

      // Only Guid, DashboardId and Name are copied from each related entry, in Index order. If the
      // service returns anything else, the list stays empty.
      var result = _kpi.GetRelatedDashboards(currentId, groupId, kpiId, false);
      if (result != null && result is IEnumerable<OrderedRelatedDashboardsByKpi.Result>) {
        var results = (result as IEnumerable<OrderedRelatedDashboardsByKpi.Result>).OrderBy(o => o.Index);
        var tempList = new List<DashboardInfoDto>();
        foreach (var i in results) {
          tempList.Add(new DashboardInfoDto() {
            Guid = i.Guid,
            Id = i.DashboardId,
            Name = i.Name
          });
        }

        model.RelatedDashboards = tempList;
      }
      
      return PartialView("RelatedDashboards", model);
    }

    /// <remarks>@param dashboardIds are delimited by ':'</remarks>
    [ValidateAntiForgeryToken]
    [HttpPost]
    public JsonResult UpdateRelatedDashboards(string id, string groupId, string kpiId, string rawDashboardIds)
    {
      var currentId = (User.Identity as CustomIdentity).Id;
      var currentHubId = "hub/" + id;

      // The ids arrive joined by colons, e.g. "dashboards/1:dashboards/4" becomes two ids, and the
      // call replaces the KPI's whole related set with them. The service's result is not checked,
      // so the response is always an empty string.
      var dashboardIds = rawDashboardIds.Split(':');
      _kpi.ReplaceRelatedDashboards(currentId, groupId, kpiId, dashboardIds);

      return Json("");
    }
    
    [HttpPost]
    [ValidateAntiForgeryToken] 
    public JsonResult ReorderKpi(string hubId, string kpiId, string groupId, int newIndex)
    {
      try
      {
        var currentId = (User.Identity as CustomIdentity).Id;

        // The KPI is loaded so that the service gets the full DTO; a non-null result from
        // ReorderKpi is error text and null means success. Unlike the delete actions, success here
        // returns a message rather than an empty string, and exceptions are turned into messages.
        var r = _kpi.Load(currentId, groupId, kpiId);
        if (!(r is KpiDto)) {
          return Json("There was a problem retrieving that KPI.");
        }

        var result = _kpi.ReorderKpi(currentId, hubId, r as KpiDto, newIndex);
        if (result != null) {
          return Json("There was a problem saving your changes. " + result);
        }
      }
      catch(Exception ex)
      {
        return Json("There was a problem saving your changes. " + ex.Message);
      }
        
      return Json("Your change was saved successfully.");
    }

    [HttpPost]
    [ValidateAntiForgeryToken] 
    public JsonResult ReorderGroup(string hubId, string groupId, int newIndex)
    {
      try
      {
        var currentId = (User.Identity as CustomIdentity).Id;

        // Groups are reordered the same way as KPIs, with the group's DataConnectionDto loaded
        // first.
        var r = _kpi.LoadGroup(currentId, groupId);
        if (!(r is DataConnectionDto)) {
          return Json("There was a problem retrieving that group.");
        }

        var result = _kpi.ReorderGroup(currentId, hubId, r as DataConnectionDto, newIndex);
        if (result != null) {
          return Json("There was a problem saving your changes. " + result);
        }
      }
      catch (Exception ex)
      {
        return Json("There was a problem saving your changes. " + ex.Message);
      }

      return Json("Your change was saved successfully.");
    }

    /// <remarks>Raw value is [{Id}:{Name}:{Index}]</remarks>
    private KpiDto ParseKpi(string raw, string parentId, string groupId)
    {
      // The raw string is split on every colon, e.g. "kpis/3:Revenue:2" gives Id kpis/3, Name
      // Revenue and Index 2. A non-numeric third segment makes Int32.Parse throw, and the
      // exception reaches the calling action.
      var segments = raw.Split(':');

      return new KpiDto() {
        Id = segments[0],
        Name = segments[1],
        Index = Int32.Parse(segments[2]),
        GroupId = groupId,
        ParentId = parentId
      };
    }

    /// <remarks>Raw value is [{Id}:{Name}:{Index}]</remarks>
    private KpiGroup ParseGroup(string raw, string hubId, string parentId)
    {
      // A string with no colon yields null, which Index skips. Otherwise the group gets its hub
      // and container ids and an empty KPI list, which Index then fills.
      var segments = raw.Split(':');
      if (segments.Count() < 2) {
        return null;
      }

      return new KpiGroup() {
        Id = segments[0],
        Name = segments[1],
        Index = Int32.Parse(segments[2]),
        HubId = hubId,
        ContainerId = parentId,
        KPIs = new List<KpiDto>()
      };
    }

    private DataViewDto ParseDataView(string dataType, Dictionary<string, string> kvp)
    {
      // A view is enabled only when the form sent a value setting other than none. If that key is
      // absent, the view stays disabled and null is returned.
      var enabled = false;
      if (kvp.ContainsKey("value")) {
        enabled = Convert.ToBoolean(kvp["value"]  != "none");
      }
      if (!enabled) {
        return null;
      }

      try
      {
        var isCustomCron = false;
        // A required key that is absent throws KeyNotFoundException, and non-boolean text makes
        // Convert.ToBoolean throw; the catch below turns both into null, so the view is left out.
        // A refresh frequency equal to the one-time cron marks the view dormant, which later sets
        // IsActive to false.
        var isDormant = kvp["refreshfrequency"] == CronUtils.OneTimeCron;
        if (kvp.ContainsKey("iscustomcron")) {
          isCustomCron = Convert.ToBoolean(kvp["iscustomcron"]);
        }

        // The refresh setting is turned into a crontab. Only non-custom schedules pass through the
        // UTC conversion; a custom cron is kept as entered.
        var crontab = CronUtils.RefreshStringOrCronToCrontab(kvp["refreshfrequency"]);
        if (!isCustomCron) {
          crontab = CronUtils.ConvertCronToUTC(crontab, false);
        }          

        // The value "manual" selects the static value, and a refresh frequency of "real-time"
        // marks the view realtime. The staticvalue and ispersonalized keys must be present for
        // every enabled view.
        var dvDto = new DataViewDto() {
          UseKpiStaticValue = kvp["value"] == "manual",
          KpiStaticValue    = kvp["staticvalue"],
          IsPersonalized    = Convert.ToBoolean(kvp["ispersonalized"]),
          Crontab           = crontab,
          IsRealtime        = kvp["refreshfrequency"] == "real-time"
        };

        dvDto.Properties  = new Dictionary<string, string>();
        // The connection's data type decides which query fields are copied. SQL-family types get
        // CommandText, OData gets Url, and SharePoint gets a list name and query string. Other
        // types get an empty property set, and a null dataType throws here and ends in the catch.
        if (new[] { "sql", "sqlazure", "ssas", "oledb", "odbc" }.Contains(dataType.ToLower())) {
          dvDto.Properties.Add(new KeyValuePair<string, string>("CommandText", kvp["query"]));
        }
        else if (dataType.ToLower() == "odata") {
          dvDto.Properties.Add(new KeyValuePair<string, string>("Url", kvp["url"]));
        }
        else if (dataType.ToLower() == "sharepoint") {
          dvDto.Properties.Add(new KeyValuePair<string, string>("ListName", kvp["listname"]));
          dvDto.Properties.Add(new KeyValuePair<string, string>("QueryString", kvp["querystring"]));
        }

        dvDto.IsActive    = !isDormant;

        return dvDto;
      }
      catch   {
        return null;
      }
    }

    private string GetUrlForDashboard(string guid, string definitionVersion, string token)
    {
        // Definition versions starting with 3 open in the web viewer, with the current tick count
        // as v, so the URL differs on every call. All other versions, including a missing one, use
        // DashboardServer.axd with the guid as xaml. string.Format inserts the token as given, so
        // a null token becomes empty text.
        if (!string.IsNullOrEmpty(definitionVersion) && 
            definitionVersion.StartsWith("3"))
        {
            return string.Format(
                "/viewer/v/WebViewer.html?dashboardguid={0}&v={1}&token={2}",
                guid, DateTime.Now.Ticks, token);
        }
        return string.Format(
            "/m/DashboardServer.axd?xaml={0}&token={1}",
            guid, token);
    }
  }
}
