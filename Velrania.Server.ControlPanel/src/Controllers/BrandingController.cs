/*
 * Manages theme brand packages for the server and its hubs; the entry page is open only to
 * instance administrators. Index and PageGrid fetch a page of theme assets keyed "hubId:hubName"
 * and put the server's entry first. The upload checks the anti-forgery token by hand, checks the
 * size and zip format, deletes the hub's existing themes, then creates a new asset and stores each
 * zip entry plus the whole zip under a reserved item name. Download serves that reserved item
 * back, and any upload failure deletes the newly created asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using AutoMapper;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Ionic.Zip;

namespace Velrania.Server.ControlPanel.Controllers
{
	[VelraniaAuthorize]
	public class BrandingController : Controller
	{
		/// <summary>
		/// Asset type under which every brand package is stored and queried.
		/// </summary>
		private const string _assetType = "theme"; 
		/// <summary>
		/// Item name of the full uploaded zip, stored alongside the extracted entries; Download
		/// reads it back by this name.
		/// </summary>
		private const string _assetZipFile = "_velraniaAssetZipFile";
		private const int _pageSize = 10; //keep this hardcoded

		private readonly IUserService _users;
		private readonly IHubService _hubs;
		private readonly IMappingEngine _mapper;
		private readonly IAuthorizationService _authService;
		private readonly IInstanceService _instance;
		private readonly IAssetService _assets;

		public BrandingController(
			IUserService users,
			IHubService hubs,
			IMappingEngine mapper,
			IAuthorizationService authService,
			IInstanceService instance,
			IAssetService assets)
		{
			_users = users;
			_hubs = hubs;
			_mapper = mapper;
			_authService = authService;
			_instance = instance;
			_assets = assets;
		}

		/// <summary>
		/// Same provider choice as the other controllers: cookie-backed per user, or the default
		/// provider if the identity cannot be read.
		/// </summary>
		protected override ITempDataProvider CreateTempDataProvider()
		{
			try
			{
				var uname = (User.Identity as CustomIdentity).Id;
				return new CookieTempDataProvider(_mapper, _hubs, uname);
			}
			catch
			{
				return base.CreateTempDataProvider();
			}
		}

		[HttpGet]
		public ActionResult Index(string id, string errorMessage)
		{
			var currentId = (User.Identity as CustomIdentity).Id;

			// Check that current user is in [role:server administrator]
			// the Instance-level authorization handler will take care of it, 
			// but we want to send it to the lobby so they get a better experience...
			var isInstanceAdmin = _authService.GetRolesForUser<Instance, Instance.Role>(currentId, SettingsUtil.INSTANCE_ID).Contains(Instance.Role.InstanceAdmin);
			if (!isInstanceAdmin)
			{
				return RedirectToAction("Index", "Account");
			}

			var ret = new List<BrandingModel>();
			var brandCount = 0;
			BrandingModel serverBrand = null;
			// Fetches the first page (index 0) of themes; brandCount comes back through the out
			// parameter and reaches the view as PageCount for the pager. A result that is not a
			// dictionary leaves the list empty.
			var assets = _assets.GetFirstForServerAndHubs(currentId, _assetType, _pageSize, 0, out brandCount, true);
			if (assets is Dictionary<string, AssetDto>)
			{
				var dict = assets as Dictionary<string, AssetDto>;
				foreach (var key in dict.Keys)
				{
					// Each key has the form "hubId:hubName", so parts[0] is the hub id and
					// parts[1] its name; a null value means the hub has no brand and shows an
					// empty Id and Name.
					string[] parts = key.Split(new char[] { ':' });
					var b = new BrandingModel
					{
						Hub = new HubDto { Id = parts[0], Name = parts[1] },
						Id = dict[key] == null ? "" : dict[key].Id,
						Name = dict[key] == null ? "" : dict[key].Name
					};

					// The entry named "Server" is held back and inserted at position 0, so the
					// server brand leads the list whatever order the dictionary returns.
					if (b.Hub.Name == "Server")
					{
						serverBrand = b;
					}
					else
					{
						ret.Add(b);
					}
				}
			}
			ret = ret.ToList();
			if (serverBrand != null)
				ret.Insert(0, serverBrand);

			if (!String.IsNullOrEmpty(errorMessage))
				ViewBag.ErrorMessage = errorMessage;

			ViewBag.PageSize = _pageSize;
			ViewBag.PageCount = brandCount;
			return View(ret);
		}

		[ValidateAntiForgeryToken]
		[HttpPost]
		public JsonResult PageGrid(int index, int pageSize)
		{
			var currentId = (User.Identity as CustomIdentity).Id;
			var count = 0;
			try
			{
				BrandingModel serverBrand = null;
				var assets = _assets.GetFirstForServerAndHubs(currentId, _assetType, pageSize, index, out count, true);
				var ret = new List<BrandingModel>();

				if (assets is Dictionary<string, AssetDto>)
				{
					var dict = assets as Dictionary<string, AssetDto>;
					foreach (var key in dict.Keys)
					{
						string[] parts = key.Split(new char[] { ':' });
						var b = new BrandingModel
						{
							Hub = new HubDto { Id = parts[0], Name = parts[1] },
							Id = dict[key] == null ? "" : dict[key].Id,
							Name = dict[key] == null ? "" : dict[key].Name
						};

						if (b.Hub.Name == "Server")
						{
							serverBrand = b;
						}
						else
						{
							ret.Add(b);
						}
					}
				}
				ret = ret.ToList();
				if (serverBrand != null)
					ret.Insert(0, serverBrand);

				return Json(ret);
			}
			catch (Exception ex)
			{
				return Json("Paging error: " + ex.Message);
			}
		}

		[HttpGet]
		public ActionResult AjaxUpload(string hubId)
		{
			// The hub id is kept in TempData so the upload partial view can read it.
			TempData["Branding_AjaxUploadHubId"] = hubId;
			return PartialView();
		}

		/// <summary>
		/// The upload arrives as a raw request body rather than a form post, so the anti-forgery
		/// token is checked by hand: the "aft" parameter is validated against the anti-forgery
		/// cookie, and a missing cookie throws and gets the generic message.
		/// </summary>
		[HttpPost]
		public JsonResult AjaxUpload()
		{
			 // Verify tokens
			try
			{
				var paramAftVal = HttpContext.Request.Params["aft"];
				var cookieAftVal = HttpContext.Request.Cookies[AntiForgeryConfig.CookieName].Value;
				AntiForgery.Validate(cookieAftVal, paramAftVal);
			}
			catch (Exception ex)
			{
				// Only the decryption failure text is passed on to the client; every other
				// validation error gets a generic message.
				if (ex.Message.Contains("The anti-forgery token could not be decrypted"))
					return Json(ex.Message);
				return Json("There was a problem validating the upload.");
			}

			// get request parameters
			var filename = Request.Headers["X-File-Name"];
			var filetype = Request.Headers["X-File-Type"];
			string hubId = Request.Headers["HubId"];
			// An empty HubId header becomes null, so an empty header and a missing one are treated
			// alike.
			hubId = (string.IsNullOrEmpty(hubId) ? null : hubId);
			// Convert.ToInt32 on a missing header gives 0, which the check below rejects.
			var filesize = Convert.ToInt32(Request.Headers["X-File-Size"]);

			// get the file stream
			Stream filestream;
			try
			{
				filestream = Request.InputStream;
			}
			catch (Exception inputEx)
			{
				return Json("There was a problem reading the file. " + inputEx.Message);
			}

			// Check that current user has permission [asset:write] for selected [Hub], 
			// the Hub-level authorization handler will take care of it

			string currentId = (User.Identity as CustomIdentity).Id;
			string uploadStatus = "";

			if (filesize <= 0)
			{
				return Json("\r\nInvalid package file.");
			}

			if (filestream.Length > MvcApplication.MaximumBrandFileSize &&
				MvcApplication.MaximumBrandFileSize != null)
			{
				// Converts the byte limit to MB rounded to one decimal; for example, 5242880 bytes
				// shows as 5.0.
				var max = Math.Round(Convert.ToDecimal(MvcApplication.MaximumBrandFileSize) / 1024 / 1024, 1);
				return Json("\r\nPackage file exceeds the maximum allowable size of " + max + " MB. Simplify the graphics used in the brand package to ensure good performance and reasonable bandwidth requirements, giving special consideration to mobile devices.");
			}

			// IsZipFile reads the stream, which is why Position is reset to 0 before the stream is
			// read again below.
			if (!ZipFile.IsZipFile(filestream, false))
			{
				return Json("\r\nNot a compressed (\".zip\") file.");
			}

			// The hub's existing themes are deleted before the new one is created, so a hub is
			// left with just the new brand; browse entries are "id:..." strings and only the id
			// part is used.
			var listExisting = _assets.Browse(currentId, _assetType, hubId, null);
			if (listExisting is String[])
			{
				foreach (var existingItem in listExisting as String[])
				{
					var existingItemId = existingItem.Split(new char[] { ':' })[0];
					_assets.Delete(currentId, hubId, existingItemId);
				}
			}

			// create the asset and push it to the repository
			var dto = new AssetDto() { Name = filename.Replace(".zip", "").Trim(), AssetType = _assetType, HubId = hubId };
			var created = _assets.Create(currentId, dto);
			if (created == null || !(created is AssetDto))
			{
				return Json("There was a problem creating the asset. " + ((created == null) ? "" : created.ToString()));
			}

			var item1 = created as AssetDto;

			// add each zip entry as asset item
			var failed = false;
			try
			{
				filestream.Position = 0;
				using (var zipFile = ZipFile.Read(filestream))
				{
					zipFile.ToList().ForEach(entry =>
					{
						// Entry paths are reduced to the bare file name, so "images/logo.png" is
						// stored as "logo.png".
						entry.FileName = Path.GetFileName(entry.FileName);
						using (var zipstreamEntry = new MemoryStream())
						{
							entry.Extract(zipstreamEntry);
							zipstreamEntry.Position = 0;
							// PutAssetItem returns null on success; any other value marks the
							// upload as failed, but the remaining entries are still tried so every
							// failing name can be reported.
							string outputItem = _assets.PutAssetItem(currentId, item1.Id, entry.FileName, zipstreamEntry);
							if (outputItem != null)
							{
								failed = true;
								uploadStatus += "\r\nUnable to upload '" + entry.FileName + "'.";
							}
						}
					});
				}

				// set the body equal to the full zip file, we will use this to handle downloads and as a backup plan
				filestream.Position = 0;
				string outputBody = _assets.PutAssetItem(currentId, item1.Id, _assetZipFile, filestream);
				if (outputBody != null)
				{
					failed = true;
					uploadStatus += "\r\nUnable to upload '" + dto.Name + "'.";
				}

			}
			catch (Exception zipEx)
			{
				failed = true;
				uploadStatus += "\r\nError: " + zipEx.Message;
			}

			// On failure the newly created asset is deleted so a partly stored package does not
			// remain.
			if (failed)
			{
				_assets.Delete(currentId, hubId, item1.Id);
				return Json("There was a problem with the upload. " + uploadStatus);
			}
			// An empty JSON string is the client's signal that the upload succeeded.
			return Json(""); //<< success!
		}

		[ValidateAntiForgeryToken]
		[HttpPost]
		public JsonResult DeleteBranding(string hubId, string brandId, string name)
		{
			var currentId = (User.Identity as CustomIdentity).Id;
			if (String.IsNullOrEmpty(hubId))
				hubId = null;

			// Delete returns null or empty on success, otherwise text describing the problem,
			// which is added to the message.
			var result = _assets.Delete(currentId, hubId, brandId);

			if (string.IsNullOrEmpty(result))
			{
				return Json("Brand successfully deleted.");
			}
			return Json("There was a problem deleting brand. " + result);
		}

		[HttpGet]
		[NoCache]
		public ActionResult Download(string id, string hubId, string assetId)
		{
			var currentId = (User.Identity as CustomIdentity).Id;
			if (String.IsNullOrEmpty(hubId))
				hubId = null;

			// Load confirms that the asset exists and supplies the download name; a string result
			// is an error message passed back to Index through errorMessage.
			var output = _assets.Load(currentId, hubId, assetId);
			if (!(output is AssetDto))
			{
				if (output is string)
					return RedirectToAction("Index", "Branding", new { id = id, errorMessage = "Unable to load asset. " + (output as string) });
				return RedirectToAction("Index", "Branding", new { id = id, errorMessage = "Unable to load asset" });
			}
			var dto = output as AssetDto;

			// The stored full zip comes back as a Func<Stream>, which is called only when the file
			// result is built; the download is named after the asset with ".zip" added.
			output = _assets.GetAssetItem(currentId, assetId, _assetZipFile);
			if (output is Func<Stream>)
			{
				return File((output as Func<Stream>)(), "application/octet-stream", dto.Name + ".zip");
			}
			else
			{
				var reason = output is string ? (output as string) : "";
				return RedirectToAction("Index", "Branding", new { id = id, errorMessage = "Unable to download file. " + reason });
			}
		}
	}
}
