/*
 * Serves the hub owner's data-source pages and the AJAX calls behind them: browsing folders and
 * connections, creating, renaming, moving and deleting folders, listing data views with refresh
 * status, requesting a refresh, and an HTML preview of view data. Every action reads the caller's
 * id from the CustomIdentity and passes it to IDataService, whose calls return either a result
 * object or an error string, so each result is type-tested before use. Browse returns a tree whose
 * Children are colon-delimited node strings. ParseContainerChildren and ParseContainer turn these
 * into folders and connections, while ParseViewChildren and ParseView turn them into views
 * enriched by LoadView. Owner checks read the HubIsOwner TempData entry, and most JSON actions
 * report failure as a plain message string rather than an HTTP error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Microsoft.IdentityModel.Claims;
using AutoMapper;
using Velrania.Server.Core.Util;

namespace Velrania.Server.ControlPanel.Controllers
{
    /// <summary>
    /// The authorization filter covers every action. User.Identity is cast to CustomIdentity
    /// throughout with no null check on the cast result.
    /// </summary>
    [Filters.VelraniaAuthorize]
    public class DataSourcesController : Controller
    {
        #region Declarations

        /* services */
        private readonly IUserService _users;
        private readonly IDashboardService _dashs;
        private readonly IDashboardGroupService _dashgroups;
        private readonly IAuthorizationService _auth;
        private readonly IHubService _hubs;
        /// <summary>
        /// Most methods on this service return object: a DTO or index result on success, and a
        /// string describing the failure otherwise. The move methods instead return null on
        /// success.
        /// </summary>
        private readonly IDataService _datasvc;
        private readonly IMappingEngine _mapper;

        #endregion

        #region Constructor 

        /// <summary>
        /// The mapping engine and hub service are used here only to build the cookie TempData
        /// provider.
        /// </summary>
        public DataSourcesController(IUserService users, IDashboardService dashs, IDashboardGroupService dashgroups, IAuthorizationService auth, IHubService hubs, IDataService datasvc, IMappingEngine mapper)
        {
            _users = users;
            _dashs = dashs;
            _dashgroups = dashgroups;
            _auth = auth;
            _hubs = hubs;
            _datasvc = datasvc;
            _mapper = mapper;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Keeps TempData in a cookie provider tied to the signed-in user's id. If constructing it
        /// throws for any reason, the default session-based provider is used instead; for example,
        /// the as-cast yields null when the identity isn't a CustomIdentity.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                return new CookieTempDataProvider(_mapper, _hubs, (User.Identity as CustomIdentity).Id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        #endregion

        #region Getters

        /// <summary>
        /// Renders the folder and connection browser for a hub, given without its "hub/" prefix, at
        /// containerId. Browse failures redirect to the account page with the hub id.
        /// </summary>
        [HttpGet]
        [HubEnforce]
        public ActionResult Index(string id, string containerId)
        {
            /* ensure user is hub owner or standard user */
            var userId = (User.Identity as CustomIdentity).Id;
            var skipauthcheck = userId == "user/1";
            TempData["IsKPIGroup"] = false;

            if (!skipauthcheck)
            {
                // Peek reads the owner flag without marking it for removal, so the entry survives
                // to later requests. Convert.ToBoolean on its string form accepts only "True" or
                // "False" in any letter case, and a missing entry redirects.
                if (TempData.Peek("HubIsOwner") == null || !Convert.ToBoolean(TempData.Peek("HubIsOwner").ToString()))
                    return RedirectToAction("Index", "Account");
            }

            // Route ids arrive without the prefix, so "42" becomes "hub/42" for the service.
            var hubId = string.Concat("hub/", id);

            var model = new DataSourceSourcesModel();

            var containersObj = _datasvc.Browse(userId, hubId, containerId, true);
            // Any other return type, including an error string, is treated as a failure.
            if (containersObj is Velrania.Server.Indexes.DataHierarchy.Result)
            {
                var tree = (Velrania.Server.Indexes.DataHierarchy.Result)containersObj;
                // LINQ ordering is stable, so sorting by name and then by IsFolder descending puts
                // folders first, with each group still in name order. For example, [conn B, folder
                // Z, conn A, folder C] becomes [folder C, folder Z, conn A, conn B].
                model.Containers = ParseContainerChildren(containerId, tree.Children).OrderBy(o => o.Name).OrderByDescending(o => o.IsFolder).ToArray();

                // tree.Node names the container being browsed; when it is empty, model.Container
                // is left unset.
                if (!string.IsNullOrEmpty(tree.Node))
                {
                    model.Container = GetContainer(userId, tree.Node);
                }
            }
            else
            {
                return RedirectToAction("Index", "Account", new { id = id });
            }

            return View(model);
        }

        /// <summary>
        /// Resolves a full id to a display container by its prefix. Folders get the
        /// "datacontainer/" type, while connections take their DataType as the type and their
        /// ContainerId as the parent. A load failure adds the service message to ModelState. Any
        /// failure or unknown prefix returns an empty DataSourceContainer rather than null.
        /// </summary>
        private DataSourceContainer GetContainer(string userId, string id)
        {
            if (id.StartsWith("datacontainer/"))
            {
                var containerObj = _datasvc.LoadContainer(userId, id);
                if (containerObj is string)
                {
                    ModelState.AddModelError("", containerObj.ToString());
                }
                else
                {
                    var container = (DataContainerDto)containerObj;
                    return new DataSourceContainer
                    {
                        Id = container.Id,
                        Name = container.Name,
                        ParentId = container.ParentId,
                        Type = "datacontainer/"
                    };
                }
            }
            else if (id.StartsWith("dataconnection/"))
            {
                var connectionObj = _datasvc.LoadConnection(userId, id);

                if (connectionObj is string)
                {
                    ModelState.AddModelError("", connectionObj.ToString());
                }
                else
                {
                    var connection = (DataConnectionDto)connectionObj;

                    return new DataSourceContainer
                    {
                        Id = connection.Id,
                        Name = connection.Name,
                        ParentId = connection.ContainerId,
                        Type = connection.DataType
                    };
                }
            }

            return new DataSourceContainer();
        }

        /// <summary>
        /// Node strings are colon-delimited "id:name", with an optional third part holding a
        /// connection's data type. For example, "dataconnection/7:Sales:SqlAzure" gives Id
        /// "dataconnection/7", Name "Sales", Type "SqlAzure" and IsFolder false. A node with fewer
        /// than two parts yields null.
        /// </summary>
        private DataSourceContainer ParseContainer(string parentId, string node)
        {

            var container = new DataSourceContainer();
            var parser = node.Split(':');

            if (parser.Count() < 2)
            {
                return null; 
            }

            container.Id = parser[0];
            container.Name = parser[1];
            container.ParentId = parentId;

            if (string.IsNullOrEmpty(node))
            {
                return container;
            }

            if (parser[0].StartsWith("datacontainer/"))
            {
                container.Type = "datacontainer/";
                container.IsFolder = true;
            }
            else if (parser[0].StartsWith("dataconnection/"))
            {
                container.IsFolder = false;
                if (parser.Count() > 2)
                {
                    container.Type = parser[2].Trim();
                }
                else
                {
                    container.Type = "dataconnection/";
                }
            }

            return container;
        }

        /// <summary>
        /// Sorts parsed nodes into folders (Type "datacontainer/") and everything else, then
        /// returns the folders ahead of the rest. Within each group, items keep the order Browse
        /// gave them. Nodes with no recognised prefix keep a null Type and therefore land with the
        /// connections.
        /// </summary>
        private List<DataSourceContainer> ParseContainerChildren(string parentId, string[] nodes)
        {
            var containersList = new List<DataSourceContainer>();
            var connectionsList = new List<DataSourceContainer>();

            foreach (var node in nodes)
            {
                var container = ParseContainer(parentId, node);
                if (container == null)
                    continue;
                if (container.Type == "datacontainer/")
                {
                    containersList.Add(container);
                }
                else
                {
                    connectionsList.Add(container);
                }
            }

            return containersList.Union(connectionsList).ToList();
        }

        /// <summary>
        /// Maps a data type to an icon CSS class by case-insensitive substring tests, where the
        /// first matching branch wins, so the order of the branches matters. "SqlAzure" contains
        /// both "azure" and "sql" and gets "azure". "OData" is tested before the broader "data" and
        /// gets "odata". A null, empty or unmatched type gets "generic".
        /// </summary>
        private string GetCssClassForDataType(string dataType)
        {
            string cssClass = "generic";

            if (string.IsNullOrEmpty(dataType))
            {
                return cssClass;
            }

            if (dataType.ToLower().Contains("azure"))
            {
                cssClass = "azure";
            }
            else if (dataType.ToLower().Contains("ssas"))
            {
                cssClass = "ssas";
            }
            else if (dataType.ToLower().Contains("odbc"))
            {
                cssClass = "odbc";
            }
            else if (dataType.ToLower().Contains("sharepoint"))
            {
                cssClass = "sharepoint";
            }
            else if (dataType.ToLower().Contains("skydrive"))
            {
                cssClass = "skydrive";
            }
            else if (dataType.ToLower().Contains("sql"))
            {
                cssClass = "sql";
            }
            else if (dataType.ToLower().Contains("odata"))
            {
                cssClass = "odata";
            }
            else if (dataType.ToLower().Contains("data"))
            {
                cssClass = "data";
            }
            else if (dataType.ToLower().Contains("soap"))
            {
                cssClass = "soap";
            }
            else if (dataType.ToLower().Contains("oledb"))
            {
                cssClass = "oledb";
            }
            else if (dataType.ToLower().Contains("filesystem"))
            {
                cssClass = "data";
            }
            return cssClass;
        }

        #endregion

        #region Post Methods

        /// <summary>
        /// Moves a folder or a connection, chosen by the sourceId prefix, under targetId. The reply
        /// is an empty JSON string on success, or a message with the service's error object
        /// appended.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult MoveContainer(string hubId, string sourceId, string targetId)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;
            // Loads the caller's own user record as a session check. Any result that isn't a
            // UserDto, such as an error string, ends the request with a log-in message.
            var userObj = _users.Load(userId, userId);

            var user = userObj as UserDto;
            if (user == null)
                return Json("There was a problem loading your session. Please log in again.");

            // An empty target becomes null, the value GetContainerListing also uses for the top
            // level, so "" and null reach the service alike.
            if (string.IsNullOrEmpty(targetId))
            {
                targetId = null;
            }

            if (!string.IsNullOrEmpty(sourceId))
            {
                if (sourceId.StartsWith("datacontainer/"))
                {
                    var moveObj = _datasvc.MoveContainer(userId, hubId, sourceId, targetId);
                    if (moveObj != null)
                    {
                        return Json("There was a problem moving the folder. " + moveObj.ToString());
                    }

                    return Json("");
                }
                else if (sourceId.StartsWith("dataconnection/"))
                {
                    var moveObj = _datasvc.MoveConnection(userId, hubId, sourceId, targetId);
                    if (moveObj != null)
                    {
                        return Json("There was a problem moving the data connection. " + moveObj.ToString());
                    }

                    return Json("");
                }
            }

            // Reached when sourceId is empty or carries neither prefix.
            return Json("There was a problem moving the folder; unrecognized ID.");
        }

        /// <summary>
        /// Builds the JSON for a folder picker: the current container, its parent, and only the
        /// sub-folders of containerId. When ParentId is null, Parent stays the initial "Root"
        /// placeholder. When GetContainer can't resolve the parent, it returns an empty container
        /// whose blank Name is then replaced by "Root".
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult GetContainerListing(string hubId, string containerId)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;
            var userObj = _users.Load(userId, userId);

            var user = userObj as UserDto;
            if (user == null)
                return Json("There was a problem loading your session. Please log in again.");

            var model = new DataSourceListing();
            model.Parent = new DataSourceContainer { Name = "Root" };

            if (!string.IsNullOrEmpty(containerId))
            {
                /* get current container */
                var container = GetContainer(userId, containerId);
                model.Container = container;

                /* get parent container */
                if (container.ParentId != null)
                {
                    var parent = GetContainer(userId, container.ParentId);
                    if (parent != null)
                    {
                        model.Parent = parent;
                        if (string.IsNullOrEmpty(model.Parent.Name))
                        {
                            model.Parent.Name = "Root";
                        }
                    }
                }
            }
            else
            {
                containerId = null;
                model.Container = new DataSourceContainer { Name = "Root" };
            }

            // Preset to an empty array so the JSON carries [] when Browse returns null.
            model.Containers = new DataSourceContainer[0];

            /* query for container information provided */
            var containersObj = _datasvc.Browse(userId, hubId, containerId, true);
            // A string means the service reported an error. A null result is accepted and leaves
            // the empty listing in place.
            if (containersObj is string)
            {
                return Json("There was a problem retrieving the folder listing. " + containersObj.ToString());
            }

            /* parse containers */
            if (containersObj != null)
            {
                var tree = (Velrania.Server.Indexes.DataHierarchy.Result)containersObj;
                var results = ParseContainerChildren(containerId, tree.Children);
                // Only folders are kept. Since every remaining item is a folder, the stable
                // IsFolder sort leaves them in name order.
                model.Containers = results.Where(x => x.Type == "datacontainer/").OrderBy(x => x.Name).OrderByDescending(x => x.IsFolder).ToArray();
            }

            return Json(model);
        }

        /// <summary>
        /// Creates a folder under parentId, where an empty value becomes null, and replies with the
        /// new folder's id. Any result that isn't a DataContainerDto gives a generic failure
        /// message without the service's own text.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult CreateFolder(string hubId, string parentId, string name)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;
            var userObj = _users.Load(userId, userId);

            var user = userObj as UserDto;
            if (user == null)
                return Json("There was a problem loading your session. Please log in again.");

            if (string.IsNullOrEmpty(parentId))
            {
                parentId = null;
            }
            var model = new DataContainerDto
            {
                HubId = hubId,
                Name = name,
                ParentId = parentId
            };

            var containerObj = _datasvc.CreateContainer(userId, hubId, parentId, model);

            if (containerObj is DataContainerDto)
            {
                return Json(((DataContainerDto)containerObj).Id);
            }

            return Json("There was a problem creating folder.");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteFolder(string hubId, string id, string name)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;
            var userObj = _users.Load(userId, userId);

            var user = userObj as UserDto;
            if (user == null)
                return Json("There was a problem loading your session. Please log in again.");

            // The service returns null or an empty string on success; otherwise its error text is
            // appended to the reply.
            var delete = _datasvc.DeleteContainer(userId, id);

            if (string.IsNullOrEmpty(delete))
            {
                return Json("Folder was successfully deleted.");
            }

            return Json("There was a problem deleting folder. " + delete);
        }

        /// <summary>
        /// Renames a folder by loading the full container, changing only Name, and saving the whole
        /// DTO back. All other fields are written back as they were loaded.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult EditFolder(string hubId, string id, string newName)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;
            var userObj = _users.Load(userId, userId);

            var user = userObj as UserDto;
            if (user == null)
                return Json("There was a problem loading your session. Please log in again.");

            var dataObj = _datasvc.LoadContainer(userId, id);
            if (!(dataObj is DataContainerDto))
            {
                return Json("There was a problem loading the container. " + dataObj.ToString());
            }

            var model = (DataContainerDto)dataObj;
            model.Name = newName;

            var save = _datasvc.UpdateContainer(userId, id, model);

            if (string.IsNullOrEmpty(save))
            {
                return Json("Container was successfully updated.");
            }

            return Json("There was a problem editing container. " + save);
        }

        #endregion

        #region Getter ( DataViews )

        /// <summary>
        /// Lists the data views under containerId along with their refresh status. Every caller
        /// must hold the HubIsOwner flag. SupportsNewDataViews starts true and is cleared only when
        /// containerId names a connection whose type isn't one of the listed kinds.
        /// </summary>
        [HttpGet]
        [HubEnforce]
        public ActionResult DataViews(string id, string containerId)
        {
            /* ensure user is hub owner or standard user */
            var hubId = string.Concat("hub/", id);

            var userId = (User.Identity as CustomIdentity).Id;

            if (TempData.Peek("HubIsOwner") == null || !Convert.ToBoolean(TempData.Peek("HubIsOwner").ToString()))
                return RedirectToAction("Index", "Account", new { id = id });

            var model = new DataSourceDataViewsModel();

            var containersObj = _datasvc.Browse(userId, hubId, containerId, true);
            if (containersObj is Velrania.Server.Indexes.DataHierarchy.Result)
            {
                var tree = (Velrania.Server.Indexes.DataHierarchy.Result)containersObj;
                // Views are sorted by name only. Child nodes that aren't views are dropped in
                // ParseViewChildren.
                model.Views = ParseViewChildren(containerId, tree.Children).OrderBy(o => o.Name).ToArray();
                model.SupportsNewDataViews = true;
                if (!string.IsNullOrEmpty(containerId))
                {
                    if (tree.Node.StartsWith("datacontainer/"))
                    {
                        var containerObj = _datasvc.LoadContainer(userId, tree.Node);
                        if (containerObj is string)
                        {
                            ModelState.AddModelError("", containerObj.ToString());
                        }
                        else
                        {
                            var container = (DataContainerDto)containerObj;

                            // Folders are typed "folder" here, unlike the "datacontainer/" type
                            // that GetContainer assigns.
                            model.Container = new DataSourceContainer
                            {
                                Id = container.Id,
                                Name = container.Name,
                                ParentId = container.ParentId,
                                Type = "folder",
                            };
                        }
                    }
                    else if (tree.Node.StartsWith("dataconnection/"))
                    {
                        var connectionObj = _datasvc.LoadConnection(userId, tree.Node);

                        if (connectionObj is string)
                        {
                            ModelState.AddModelError("", connectionObj.ToString());
                        }
                        else
                        {
                            var connection = (DataConnectionDto)connectionObj;

                            model.Container = new DataSourceContainer
                            {
                                Id = connection.Id,
                                Name = connection.Name,
                                ParentId = connection.ContainerId,
                                Type = connection.DataType,
                            };

                            // Read from the connection's Properties bag, where a missing key means
                            // not personalised. A present value is converted to a boolean from its
                            // string form.
                            model.Container.IsPersonalized =
                                connection.Properties.ContainsKey("IsPersonalized") ? Convert.ToBoolean(connection.Properties["IsPersonalized"].ToString()) : false;
                            string divtype = connection.DataType;
                            // The comparison ignores case. For example, DataType "SqlAzure" lowers
                            // to "sqlazure" and keeps support, while "SkyDrive" matches nothing
                            // and turns support off.
                            if(!(new string[]{"sql","sqlazure","ssas","odbc","oledb"}).Contains(divtype.ToLower()) && 
                                !(divtype.ToLower()=="sharepoint") && !(divtype.ToLower()=="odata"))
                                model.SupportsNewDataViews = false;
                        }
                    }

                }
            }
            else
            {
                return RedirectToAction("Index", "Account", new { id = id });
            }

            return View(model);
        }

        /// <summary>
        /// Keeps only nodes whose Id starts with "dataview/" and calls LoadView once per view. Each
        /// successful load copies refresh times, last status and error, and the personalised and
        /// real-time flags. A view whose load fails is still listed, with only the fields parsed
        /// from its node.
        /// </summary>
        private List<DataSourceView> ParseViewChildren(string parentId, string[] nodes)
        {
            var userId = (User.Identity as CustomIdentity).Id;

            var list = new List<DataSourceView>();

            foreach (var node in nodes)
            {
                var view = ParseView(node);

                if (view.Id.StartsWith("dataview/"))
                {
                    var viewObj = _datasvc.LoadView(userId, view.Id);
                    if (viewObj is DataViewDto)
                    {
                        var dataView = viewObj as DataViewDto;
                        view.LastUpdate = dataView.LastUpdate;
                        view.LastError = dataView.LastError;
                        view.Status = dataView.LastStatus;
                        view.NextUpdate = dataView.NextRunTime;
                        view.IsPersonalized = dataView.IsPersonalized;
                        view.IsRealTime = dataView.IsRealtime;

                        // With more than one Guid entry, the data id comes from the first key that
                        // starts with the view's name, ignoring case. If no key matches, the
                        // resulting exception makes the code use the second entry instead. With
                        // zero or one entry, the Guid parsed from the node string is kept.
                        if (dataView.Guids != null && dataView.Guids.Count > 1)
                        {
                            try
                            {
                                view.Guid = dataView.Guids.First(o =>
                                    o.Key.ToLower().StartsWith(view.Name.ToLower())).Value;
                            }
                            catch
                            {
                                view.Guid = dataView.Guids.ElementAt(1).Value;
                            }
                        }
                    }
                    list.Add(view);
                }
            }

            return list.ToList();
        }

        /// <summary>
        /// View nodes are colon-delimited as id:connectionId:name:dataType:guid, and the trailing
        /// parts are optional. For example, "dataview/3:dataconnection/7:Orders:sql" gives Name
        /// "Orders", DataType "sql", CssClass "sql" and no Guid. A node holding only an id still
        /// sets Id, because the exception for the missing part is caught.
        /// </summary>
        private DataSourceView ParseView(string viewString)
        {
            var view = new DataSourceView();
            if (string.IsNullOrEmpty(viewString))
            {
                return view;
            }

            var parser = viewString.Split(':');

            try
            {
                view.Id = parser[0];
                view.DataConnectionId = parser[1];
            }
            catch { }

            try
            {
                if (parser.Count() > 2)
                {
                    view.Name = parser[2];
                }
            }
            catch { }

            try
            {
                if (parser.Count() > 3)
                {
                    view.DataType = parser[3];
                }
            }
            catch { }

            try
            {
                if (parser.Count() > 4)
                {
                    view.Guid = parser[4];
                }
            }
            catch { }

            // A null DataType becomes "", so the CSS lookup below returns "generic".
            view.DataType = string.IsNullOrEmpty(view.DataType) ? "" : view.DataType;

            view.CssClass = GetCssClassForDataType(view.DataType);

            return view;
        }

        #endregion

        #region PostMethods ( DataViews )

        /// <summary>
        /// Asks the service to refresh one view of a connection. A null or empty reply from the
        /// service is answered with an empty JSON string.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult RefreshDataView(string connectionId, string viewId)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;

            var request = _datasvc.RequestDataRefresh(userId, connectionId, viewId);
            if (!string.IsNullOrEmpty(request))
            {
                return Json("There was a problem sending the update request. " + request);
            }

            return Json("");
        }

        /// <summary>
        /// Returns the first rows of a view's data, fetched by guid, as an HTML fragment inside a
        /// JSON string. The caller must hold the HubIsOwner flag. Each DataItems result becomes its
        /// own table, and the tables are concatenated. Any exception becomes an error message
        /// carrying its text.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult PreviewDataView(string id, string name, string guid)
        {
            /* load user information */
            var userId = (User.Identity as CustomIdentity).Id;
            var userObj = _users.Load(userId, userId);

            var user = userObj as UserDto;
            if (user == null)
                return Json("There was a problem with your session. Please login again.");

            if (TempData.Peek("HubIsOwner") == null || !Convert.ToBoolean(TempData.Peek("HubIsOwner").ToString()))
            {
                return Json("There was a problem with your session. Please login again.");
            }

            try
            {


                var dataObj = _datasvc.GetData(userId, new[] { guid }, null);
                if (dataObj is Velrania.Server.Indexes.DataItems.Result[])
                {
                    var data = ((Velrania.Server.Indexes.DataItems.Result[])dataObj);

                    string ret = "";
                    const int c_maxLines = 20;
                    foreach (var sdata in data)
                    {
                        var dt = DataUtil.DeserializeFromJson(sdata.Data);
                        // The row limit is also applied by the Take below, so at most 20 body rows
                        // ever reach the table.
                        var csv = DataUtil.SerializeToCsv(dt,0,c_maxLines);
                        // If any CRLF is present the text is split on CRLF, otherwise on LF. For
                        // example, "a,b\nc,d" gives header "a,b" and a single row "c,d".
                        var lines = csv.Contains("\r\n") ? System.Text.RegularExpressions.Regex.Split(csv, "\r\n") : System.Text.RegularExpressions.Regex.Split(csv, "\n");
                        // truncate
                        string retHtml = "<div class=\"container\"><table>";
                        // The leading empty cell sits above the row-number column that the body
                        // rows fill, counting from 1.
                        retHtml += ("<thead><tr><td></td>" + CSVToCells(lines.First()) + "</tr></thead>");
                        retHtml += ("<tbody>");
                        int index = 1;
                        foreach (var line in lines.Skip(1).Take(c_maxLines))
                        {
                            retHtml += ("<tr><td>");
                            retHtml += index.ToString();
                            retHtml += ("</td>" + CSVToCells(line) + "</tr>");
                            index++;
                        }
                        retHtml += ("</tbody>");
                        retHtml += ("</table></div>");
                        ret+= retHtml;
                    }
                    return Json(ret);
                }

                return Json("There was a problem loading data view. " + dataObj.ToString());
            }
            catch (Exception ex)
            {
                return Json("There was a problem loading data view. " + ex.Message);
            }
            
        }

        /// <summary>
        /// Turns one CSV line into td cells. Each regex match is one field with its leading comma,
        /// and quoted fields may contain commas and doubled quotes. The comma is trimmed, every
        /// double quote is removed and the text is HTML-encoded. For example, a,"b,c",d gives cells
        /// a, b,c and d, a trailing comma adds an empty cell, and "x""y" becomes xy.
        /// </summary>
        private string CSVToCells(string input)
        {
            string r = "";
            System.Text.RegularExpressions.Regex csvParser = new System.Text.RegularExpressions.Regex("(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)", System.Text.RegularExpressions.RegexOptions.Compiled);

            foreach (System.Text.RegularExpressions.Match m in
                csvParser.Matches(input))
            {
                r += ("<td>" + HttpUtility.HtmlEncode(m.Value.TrimStart(',').Replace("\"", string.Empty)) + "</td>");
            }
            return r;
        }

        #endregion
    }
}
