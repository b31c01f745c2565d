/*
 * Drives the configuration admin page. It shows the instance settings without any password keys,
 * along with the runtime version, license, user count and hub count. It also serves the data
 * provider schema as a download and takes a dashboard runtime zip as a raw request body. The
 * upload checks its anti-forgery token itself, then checks size and zip format, rewinds the
 * stream, and hands it to IAdministrationService to install. Results go back as JSON, where ""
 * means success.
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
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Ionic.Zip;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
	public class ConfigurationController : Controller
	{
        private const string _assetType_DashboardRuntime = "dashboardruntime";
        private readonly IInstanceService _instance;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;
        private readonly IAssetService _assets;
        private readonly IAdministrationService _admin;
        private readonly IDataProviderService _data;

        public ConfigurationController( IInstanceService instanceService, IHubService hubs, IMappingEngine mapper, IAssetService assets, IAdministrationService admin, IDataProviderService data )
        {
            this._instance = instanceService;
            this._mapper = mapper;
            this._hubs = hubs;
            this._assets = assets;
            this._admin = admin;
            this._data = data;
        }

        /// <summary>
        /// Same cookie TempData setup as in BackupController, with the same fallback to MVC's
        /// default provider.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                string currId = ( User.Identity as CustomIdentity ).Id;
                return new CookieTempDataProvider( this._mapper, this._hubs, currId );
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        [HttpGet]
        public ActionResult Index()
        {
            var model = new ConfigurationModel();
            string userId = ( User.Identity as CustomIdentity ).Id;

            // load the current instance configuration (settings)
            var settings = this._instance.Load().Settings;
            if ( settings != null )
            {
                var dict = ( settings as Dictionary<string, string> );
                var list = new List<ConfigurationSetting>();
                foreach ( var pair in dict )
                {
                    // Any key whose lower-cased form contains "password" is left out, e.g.
                    // "SmtpPassword" or "DBPASSWORD".
                    if ( !pair.Key.ToLower().Contains( "password" ) )
                    {
                        list.Add( new ConfigurationSetting() { Key = pair.Key, Value = pair.Value } );
                    }
                }
                // Sorted by key, so the page lists settings in a stable order.
                model.VelraniaSettings = list.OrderBy( o => o.Key ).ToArray();
            }

            // load the current framework version
            model.DashboardRuntimeVersion = this._admin.GetActiveJsRuntimeVersion();
            // load the license
            model.License = this._admin.GetInstalledLicense( userId ) as License;
            // load the registered user count
            model.RegisteredUsers = this._instance.GetUserCount( null, false );
            // load the hub count
            model.HubCount = CookieManager.LoadMyHubs( this._mapper, this._hubs, userId ).Count();
            return View( model );
        }

        [NoCache]
        [HttpGet]
        public ActionResult DownloadSchema( string id )
        {
            try
            {
                // MVC's File result writes this stream to the response; the fixed name makes the
                // browser save it as an .xsd file.
                var stream = this._data.GetXmlSchemaStream();

                var mimeType = "application/octet-stream";
                var fileName = "DataProviderSchema.xsd";
                return File( stream, mimeType, fileName );
            }
            catch ( Exception ex )
            {
                // Any failure, including one while getting the stream, sends the user back to
                // Index with the exception text as a route value.
                return RedirectToAction( "Index", "Configuration", new { id = id, errorMessage = "Unable to download file." + ex.Message } );
            }
        }

        [HttpGet]
        public ActionResult UploadRuntime( string hubId )
        {
            return PartialView();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UpdateLicense( string license )
        {
            return Json( "" );
        }
        
        /// <summary>
        /// The file arrives as the raw request body with its details in custom headers, so the
        /// anti-forgery check is done by hand instead of with the attribute.
        /// </summary>
        [HttpPost]
        public JsonResult UploadRuntime()
        {
            string cookieToken = "";
            string formToken = "";

            try
            {
                // One value is read from the "aft" request parameter and one from the anti-forgery
                // cookie. A missing cookie throws here, and a mismatch throws in Validate; both
                // land in the catch below.
                formToken = HttpContext.Request.Params[ "aft" ];
                cookieToken = HttpContext.Request.Cookies[ AntiForgeryConfig.CookieName ].Value;

                AntiForgery.Validate( cookieToken, formToken );
            }
            catch ( Exception ex )
            {
                // Only the decryption error is shown word for word; every other failure gets a
                // generic message.
                if ( ex.Message.Contains( "The anti-forgery token could not be decrypted" ) )
                {
                    return Json( ex.Message );
                }
                return Json( "There was a problem validating the upload." );
            }

            string fileName = Request.Headers[ "X-File-Name" ];
            string fileType = Request.Headers[ "X-File-Type" ];
            string hubId = Request.Headers[ "HubId" ];
            hubId = string.IsNullOrEmpty( hubId ) ? null : hubId;
            // Convert.ToInt32 turns a missing header (null) into 0, which the size check below
            // rejects.
            int fileSize = Convert.ToInt32( Request.Headers[ "X-File-Size" ] );
            // get the input stream
            Stream stream;
            try
            {
                stream = Request.InputStream;
            }
            catch ( Exception ex )
            {
                return Json( "There was a problem reading the file. " + ex.Message );
            }
            string userId = ( User.Identity as CustomIdentity ).Id;
            string errors = "";

            if ( fileSize <= 0 ) { return Json( "\r\nInvalid runtime file." ); }

            bool isErr = false;
            // confirm .zip
            if ( !ZipFile.IsZipFile( stream, false ) ) { return Json( "\r\nNot a compressed (\".zip\") file." ); }

            // attempt to install the runtime
            try
            {
                // The stream is rewound so the install reads the archive from its first byte.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                this._admin.InstallJsRuntime( userId, stream, true );
            }
            catch ( Exception ex )
            {
                isErr = true;
                // Exception messages are added to errors, each on its own line, and returned after
                // the fixed prefix.
                errors += "\r\nError: " + ex.Message;
            }

            if ( isErr )
            {
                return Json( "There was a problem with the upload. " + errors );
            }
            else
            {
                return Json( "" );
            }
        }
        
	}
}
