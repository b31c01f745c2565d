/*
 * Serves a hub's map pages: a browsing view, JSON endpoints that create, move and delete folders
 * and maps, and a form that uploads a map as two files. Every action takes the signed-in user's
 * CustomIdentity and passes its Id to the asset and user services. Those services return either a
 * DTO or an error value, and each action checks the result by type, by null or by empty string.
 * Listings come from Browse as "id:name" strings, which are split by prefix into folders and maps,
 * parsed, and sorted by name. Upload creates the map asset first, stores each file under its Id,
 * and deletes the asset if any step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Autofac.Integration.Mvc;

using AutoMapper;

using Raven.Client.Document;
using Raven.Client.Indexes;

using Velrania.Server.ControlPanel.Models;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;

using Ionic.Zip;

namespace Velrania.Server.ControlPanel.Controllers
{
    /// <summary>
    /// All actions run behind VelraniaAuthorize; only Index also carries HubEnforce, while the POST
    /// actions each require an anti-forgery token.
    /// </summary>
    [VelraniaAuthorize]
    public class MapsController : Controller
    {
        /// <summary>
        /// Tags every folder and asset created here and filters every Browse call, so these pages
        /// only see and make map-type items.
        /// </summary>
        private const string _assetTypeMap = "map";

        /// <summary>
        /// Services handed in through the constructor; every action calls them with the current
        /// user's Id as the first argument.
        /// </summary>
        private readonly IUserService _users;
        private readonly IAssetService _assets;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;

        public MapsController(
            IUserService users,
            IAssetService assets,
            IHubService hubs,
            IMappingEngine mapper)
        {
            _users = users;
            _assets = assets;
            _hubs = hubs;
            _mapper = mapper;            
        }

        /// <summary>
        /// Builds a temp-data provider tied to the user's Id. If the identity is not a
        /// CustomIdentity, the cast yields null, reading Id throws, and the catch falls back to the
        /// framework's default provider.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                var identity = User.Identity as CustomIdentity;
                return new CookieTempDataProvider(_mapper, _hubs, identity.Id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        // GET: /Maps/{hubid}/
        [HttpGet]
        [HubEnforce]
        public ActionResult Index(string id, string containerId)
        {
            var identity = User.Identity as CustomIdentity;
            // The route carries only the bare hub id, so the "hub/" prefix is added before any
            // service call.
            var hubId = "hub/" + id;

            var model = new MapsModel();
            var children = _assets
                .Browse(identity.Id, _assetTypeMap, hubId, containerId, true);
            // Browse returns a loosely typed result, and only a string array counts as a listing;
            // anything else sends the user back to the account page for this hub.
            if (children == null || !(children is string[]))
            {
                return RedirectToAction("Index", "Account", new { id = id });
            }
            string[] childrenStr = children as string[];

            // Folder and map entries share one array and are told apart only by their id prefix;
            // entries with neither prefix are dropped.
            model.Containers = ParseContainerChildren(
                    containerId,
                    childrenStr
                        .Where(o => o.StartsWith("assetcontainer/"))
                )
                .OrderBy(o => o.Name)
                .ToArray();

            model.Maps = ParseMapChildren(
                    containerId,
                    childrenStr
                        .Where(o => o.StartsWith("asset/"))
                )
                .OrderBy(o => o.Name)
                .ToArray();

            // At the root no container is loaded, so model.Container stays unset.
            if (!String.IsNullOrEmpty(containerId))
            {
                model.Container = GetContainer(identity.Id, hubId, containerId);
            }

            return View(model);
        }

        /// <summary>
        /// Parses each node and drops the ones ParseContainer rejects, so malformed entries vanish
        /// silently from the listing.
        /// </summary>
        private List<AssetContainerDto> ParseContainerChildren(string parentId, IEnumerable<String> nodes)
        {
            var result = new List<AssetContainerDto>();
            AssetContainerDto itm;
            foreach (var nd in nodes)
            {
                itm = ParseContainer(parentId, nd);
                if (itm != null)
                {
                    result.Add(itm);
                }
            }
            return result.ToList();
        }

        /// <summary>
        /// Splits on ':' and takes the first two parts, so "assetcontainer/7:Roads" gives Id
        /// "assetcontainer/7" and Name "Roads". A name holding a colon is cut at it ("x:a:b" gives
        /// Name "a"), and a node with no colon returns null.
        /// </summary>
        private AssetContainerDto ParseContainer(string parentId, String node)
        {
            var result = new AssetContainerDto();
            var temp = node.Split(':');
            if (temp.Count() < 2) { return null; }
            result.Id = temp[0];
            result.Name = temp[1];
            result.ContainerId = parentId;
            if (String.IsNullOrEmpty(node)) { return result; }
            return result;
        }

        private List<AssetDto> ParseMapChildren(string parentId, IEnumerable<String> nodes)
        {
            var result = new List<AssetDto>();
            AssetDto itm;
            foreach (var nd in nodes)
            {
                itm = ParseMap(parentId, nd);
                if (itm != null)
                {
                    result.Add(itm);
                }
            }
            return result.ToList();
        }
        /// <summary>
        /// Uses the same "id:name" split as ParseContainer, so "asset/3:Coast" gives Id "asset/3"
        /// and Name "Coast"; a node with no colon returns null.
        /// </summary>
        private AssetDto ParseMap(string parentId, String node)
        {
            var result = new AssetDto();
            var temp = node.Split(':');
            if (temp.Count() < 2) { return null; }
            result.Id = temp[0];
            result.Name = temp[1];
            result.ContainerId = parentId;
            if (String.IsNullOrEmpty(node)) { return result; }
            return result;
        }

        /// <summary>
        /// Never returns null. When the service result is not a container, its text is added to
        /// ModelState and an empty AssetContainerDto comes back, with no Id, Name or ContainerId.
        /// </summary>
        private AssetContainerDto GetContainer(string userId, string hubId, string id)
        {
            var apiResult = _assets.LoadContainer(userId, hubId, id);
            if (!(apiResult is AssetContainerDto))
            {
                ModelState.AddModelError("", apiResult.ToString());
            }
            else
            {
                return (AssetContainerDto)apiResult;
            }
            return new AssetContainerDto();
        }

        /// <summary>
        /// Unlike the folder actions, it does not check that the user's record loads. A null or
        /// empty error string from Delete means success.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteMap(string mid, string hubId, string name)
        {
            var identity = User.Identity as CustomIdentity;
            var errors = _assets.Delete(identity.Id, hubId, mid);
            if (!String.IsNullOrEmpty(errors))
            {
                return Json("There was a problem deleting map. " + errors);
            }
            return Json("Map was successfully deleted.");
        }

        /// <summary>
        /// On success it returns the new folder's Id as a bare JSON string; on failure it returns a
        /// message string, so the client must tell the two apart by content.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult CreateFolder(string hubId, string parentId, string name)
        {
            var identity = User.Identity as CustomIdentity;
            var userCall = _users.Load(identity.Id, identity.Id);
            var user = userCall as UserDto;
            if (user == null)
            {
                return Json("There was a problem loading your session. Please log in again.");
            }

            // An empty parentId becomes null, which places the new folder at the hub's root.
            if (String.IsNullOrEmpty(parentId))
            {
                parentId = null;
            }
            var itm = new AssetContainerDto()
            {
                HubId = hubId,
                Name = name,
                ContainerId = parentId,
                AssetType = _assetTypeMap
            };
            // Only an AssetContainerDto result counts as created; any other result gets the
            // generic message.
            var col = _assets.CreateContainer(identity.Id, itm);
            if (col is AssetContainerDto)
            {
                return Json(((AssetContainerDto)col).Id);
            }
            return Json("There was a problem creating folder.");
        }

        /// <summary>
        /// Like DeleteMap, it treats a null or empty error string from DeleteContainer as success.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteFolder(string hubId, string id, string name)
        {
            var identity = User.Identity as CustomIdentity;
            var userCall = _users.Load(identity.Id, identity.Id);
            var user = userCall as UserDto;
            if (user == null)
            {
                return Json("There was a problem loading your session. Please log in again.");
            }

            var errors = _assets.DeleteContainer(identity.Id, hubId, id);
            if (!String.IsNullOrEmpty(errors))
            {
                return Json("There was a problem deleting folder. " + errors);
            }
            return Json("Folder was successfully deleted.");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult EditFolder(string hubId, string id, string newName)
        {
            var identity = User.Identity as CustomIdentity;
            var userCall = _users.Load(identity.Id, identity.Id);
            var user = userCall as UserDto;
            if (user == null)
            {
                return Json("There was a problem loading your session. Please log in again.");
            }

            var errors = "";
            var col = _assets.LoadContainer(identity.Id, hubId, id);
            // A non-container result is the service's error, and its text is appended to the
            // message.
            if (!(col is AssetContainerDto))
            {
                return Json("There was a problem loading the container. " + col.ToString());
            }

            var thecol = (AssetContainerDto)col;
            thecol.Name = newName;
            errors = _assets.UpdateContainer(identity.Id, hubId, thecol);

            if (!String.IsNullOrEmpty(errors))
            {
                return Json("There was a problem editing container. " + errors);
            }
            return Json("Container was successfully updated.");
        }

        /// <summary>
        /// Dispatches on the id prefix of sourceId: "assetcontainer/" moves a folder, "asset/"
        /// moves a map. An empty or unrecognized id falls through to the final error.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Move(string hubId, string sourceId, string targetId)
        {
            var identity = User.Identity as CustomIdentity;
            var userCall = _users.Load(identity.Id, identity.Id);
            var user = userCall as UserDto;
            if (user == null)
            {
                return Json("There was a problem loading your session. Please log in again.");
            }

            var errors = "";

            // An empty target becomes null, which moves the item to the root.
            if (String.IsNullOrEmpty(targetId))
            {
                targetId = null;
            }

            if (!String.IsNullOrEmpty(sourceId))
            {
                if (sourceId.StartsWith("assetcontainer/"))
                {
                    errors = _assets.MoveContainer(identity.Id, sourceId, hubId, targetId);
                    // Here only a null result means success, and success returns an empty string;
                    // an empty string from the service would still be reported as a failure.
                    if (errors != null)
                    {
                        return Json("There was a problem moving the folder. " + errors.ToString());
                    }
                    return Json("");
                }

                if (sourceId.StartsWith("asset/"))
                {
                    errors = _assets.Move(identity.Id, sourceId, hubId, targetId);
                    if (errors != null)
                    {
                        return Json("There was a problem moving the data connection. " + errors.ToString());
                    }
                    return Json("");
                }
            }

            return Json("There was a problem moving the folder; unrecognized ID.");
        }

        /// <summary>
        /// Returns the JSON for one folder level: the folder itself, its parent (shown as "Root"
        /// when it has none), and its sorted subfolders and maps.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult GetContainerListing(string hubId, string containerId)
        {
            var identity = User.Identity as CustomIdentity;
            var userCall = _users.Load(identity.Id, identity.Id);
            var user = userCall as UserDto;
            if (user == null)
            {
                return Json("There was a problem loading your session. Please log in again.");
            }

            var model = new MapsModel();

            // Parent defaults to a nameless "Root" node and is replaced only when the folder has a
            // parent id.
            model.Parent = new AssetContainerDto()
            {
                Name = "Root",
            };

            if (!String.IsNullOrEmpty(containerId))
            {
                var col = GetContainer(
                        identity.Id,
                        hubId,
                        containerId
                    );
                model.Container = col;

                // A folder at the root, or one whose lookup failed, has no ContainerId, so no
                // parent lookup is made.
                if (col.ContainerId != null)
                {
                    var parent = GetContainer(
                            identity.Id,
                            hubId,
                            col.ContainerId
                        );
                    if (parent != null)
                    {
                        model.Parent = parent;

                        // A failed parent lookup yields an empty DTO with no name, which is shown
                        // as "Root".
                        if (String.IsNullOrEmpty(model.Parent.Name))
                        {
                            model.Parent.Name = "Root";
                        }
                    }
                }
            }
            else
            {
                // An empty string becomes null so Browse and the parsed children both treat the
                // request as the root.
                containerId = null;
                model.Container = new AssetContainerDto()
                {
                    Name = "Root",
                    HubId = hubId,
                    AssetType = _assetTypeMap
                };
            }

            // by default, create an empty container list in the view-model
            model.Containers = new AssetContainerDto[] { };

            var children = _assets
                .Browse(identity.Id, _assetTypeMap, hubId, containerId, false);
            if (children == null || !(children is string[]))
            {
                return Json("There was a problem retrieving the folder listing. " + Convert.ToString(children));
            }
            string[] childrenStr = children as string[];

            // Uses the same prefix split and name ordering as Index, so both views list items in
            // the same order.
            model.Containers = ParseContainerChildren(
                    containerId,
                    childrenStr
                        .Where(o => o.StartsWith("assetcontainer/"))
                )
                .OrderBy(o => o.Name)
                .ToArray();

            model.Maps = ParseMapChildren(
                    containerId,
                    childrenStr
                        .Where(o => o.StartsWith("asset/"))
                )
                .OrderBy(o => o.Name)
                .ToArray();

            return Json(model);
        }

        /// <summary>
        /// Only carries the target folder into the form; the hub id comes back in on the POST
        /// route.
        /// </summary>
        [HttpGet]
        public ActionResult UploadMap(string id, string containerId)
        {
            var model = new MapUploadModel()
            {
                ContainerId = containerId
            };            
            return View(model);
        }

        /// <summary>
        /// Creates the map asset, then stores at most one .dbf and one .shp file under it. Success
        /// needs exactly both; any problem deletes the asset, and the view shows the collected
        /// messages.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UploadMap(IEnumerable<HttpPostedFileBase> uploadFiles, string id, MapUploadModel model)
        {
            var identity = User.Identity as CustomIdentity;
            var hubId = "hub/" + id;
            // A fresh view model echoes the folder and name back and starts UploadStatus empty, so
            // messages can be appended with +=.
            var vm = new MapUploadModel()
            {
                AttemptedUpload = true,
                UploadStatus = String.Empty,
                ContainerId = model.ContainerId,
                MapName = model.MapName
            };

            var assetIn = new AssetDto()
            {
                Name = model.MapName,
                AssetType = _assetTypeMap,
                HubId = hubId,
                ContainerId = model.ContainerId
            };
            // The asset must exist before any file is stored, because PutAssetItem keys each file
            // by asset.Id.
            var assetCall = _assets.Create(identity.Id, assetIn);
            if (assetCall == null || !(assetCall is AssetDto))
            {
                vm.UploadStatus = "There was a problem creating the asset.";
                return View(vm);
            }

            var asset = assetCall as AssetDto;
            // These flags record which of the two required files have been stored; uploadProblems
            // gathers every failure for the rollback below.
            var uploadedShape = false;
            var uploadedDBF = false;
            var uploadProblems = false;

            foreach (var file in uploadFiles)
            {
                // A null entry marks failure but adds no message.
                if (file == null) { uploadProblems = true; }
                else
                {
                    // An empty file adds a message but is not skipped, so it still goes through
                    // the extension checks below.
                    if (file.ContentLength <= 0)
                    {
                        uploadProblems = true;
                        vm.UploadStatus += "\r\nInvalid file.";
                    }

                    // The extension test is case-sensitive, so "MAP.DBF" falls to the unrecognized
                    // branch.
                    if (file.FileName.EndsWith(".dbf"))
                    {
                        // Only the first .dbf is stored; a second is reported and left unstored.
                        if (uploadedDBF)
                        {
                            uploadProblems = true;
                            vm.UploadStatus += "\r\nDetected two description (.dbf) files.";
                        }
                        else
                        {
                            // The size is compared with the configured maximum; when that maximum
                            // is null the lifted comparison is false, so no limit applies. With a
                            // maximum of 512000 bytes the message reports 512000 / 1024 = 500 KB.
                            if (file.ContentLength > MvcApplication.MaximumMapFileSize && MvcApplication.MaximumMapFileSize != null)
                            {
                                uploadProblems = true;
                                vm.UploadStatus = vm.UploadStatus
                                    + "\r\nDescription file (.dbf) exceeds the allowable maximum size of "
                                    + (MvcApplication.MaximumMapFileSize / 1024)
                                    + " KB. It may include unnecessary data which should be removed for better dashboard performance.";
                                // Skipping here leaves uploadedDBF false, which also triggers the
                                // missing-file check after the loop.
                                continue;
                            }

                            // A null result from PutAssetItem means the stream was stored;
                            // anything else is a failure.
                            var resultD = _assets.PutAssetItem(identity.Id, asset.Id, "dbf", file.InputStream);

                            if (resultD != null)
                            {
                                uploadProblems = true;
                                vm.UploadStatus += "\r\nUnable to upload description (.dbf) file.";
                            }
                            else
                            {
                                uploadedDBF = true;
                            }
                        }
                    }
                    else if (file.FileName.EndsWith(".shp"))
                    {
                        if (uploadedShape)
                        {
                            uploadProblems = true;
                            vm.UploadStatus += "\r\nDetected two shape (.shp) files.";
                        }
                        else
                        {
                            // Uses the same nullable size limit and KB conversion as the .dbf
                            // branch above.
                            if (file.ContentLength > MvcApplication.MaximumMapFileSize && MvcApplication.MaximumMapFileSize != null)
                            {
                                uploadProblems = true;
                                vm.UploadStatus = vm.UploadStatus
                                    + "\r\nShape file (.shp) exceeds the allowable maximum size of " + (MvcApplication.MaximumMapFileSize / 1024) +
                                    " KB. Large shape files cause excessive load times and potential failures on dashboards which use them."
                                    + " Simplifying your shape file will greatly improve performance and reliability without compromising display quality at the scales used here.";
                                continue;
                            }

                            // Stored under the "shp" item key; as with "dbf", only a null result
                            // counts as success.
                            var resultS = _assets.PutAssetItem(identity.Id, asset.Id, "shp", file.InputStream);

                            if (resultS != null)
                            {
                                uploadProblems = true;
                                vm.UploadStatus += "\r\nUnable to upload shape (.shp) file.";
                            }
                            else
                            {
                                uploadedShape = true;
                            }
                        }
                    }
                    else
                    {
                        uploadProblems = true;
                        vm.UploadStatus += "\r\nFound unrecognized file. Please upload one .shp and one .dbf file.";
                    }
                }
            }

            // Both files must have been stored. The generic missing-file message is added only
            // when no earlier message explains the failure.
            if (!uploadedDBF || !uploadedShape)
            {
                uploadProblems = true;
                if (String.IsNullOrEmpty(vm.UploadStatus))
                {
                    vm.UploadStatus += "\r\nMissing shape and/or description file.";
                }
            }

            // Rolls back by deleting the asset and any files already stored under it; the error
            // string Delete returns is not checked.
            if (uploadProblems)
            {
                // there was a problem uploading files, delete the map asset
                _assets.Delete(identity.Id, hubId, asset.Id);
            }

            // Each message starts with "\r\n", so trimming removes the leading line break before
            // display.
            vm.UploadStatus = vm.UploadStatus.Trim();
            return View(vm);
        }
    }
}
