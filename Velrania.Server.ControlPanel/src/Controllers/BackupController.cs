/*
 * Serves the backup admin page and the JSON endpoints its scripts poll to read and change backup
 * state. Every action takes the caller's id from the CustomIdentity and passes it to
 * IAdministrationService. Most service calls return a plain object that is either the expected
 * type or an error object; the action type-tests it and, on mismatch, sends back a message ending
 * in the object's text. The JSON endpoints return false when unauthenticated, "" or the value on
 * success, and otherwise a message string, so the client must check the type of the result.
 */
using System;
using System.Web.Mvc;
using AutoMapper;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
	public class BackupController : Controller
	{
        /// <summary>
        /// Injected services; the mapper and hub service are used only to build the cookie TempData
        /// provider.
        /// </summary>
        private readonly IAdministrationService _adminService;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;

        public BackupController( IAdministrationService adminService, IMappingEngine mapper, IHubService hubs )
        {
            this._adminService = adminService;
            this._mapper = mapper;
            this._hubs = hubs;
        }

        /// <summary>
        /// Keeps TempData in a cookie tied to the current user. When the identity is not a
        /// CustomIdentity, the as-cast yields null and reading Id throws; the catch then falls back
        /// to MVC's default provider.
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

        #region Get Actions
        [HttpGet]
        public ActionResult Index()
        {
            // Settings starts as an empty BackupSettings, so the view always has an object to bind
            // even when loading fails.
            string userId = ( User.Identity as CustomIdentity ).Id;

            object resp = this._adminService.LoadBackupSettings( userId );
            BackupModel model = new BackupModel();
            model.Settings = new BackupSettings( );

            if ( resp is BackupSettings )
            {
                model.Settings = resp as BackupSettings;
            }
            else
            {
                // The empty key puts the message in the model-level validation summary, not on a
                // field.
                ModelState.AddModelError( "", "There was a problem requesting a backup. " + resp.ToString() );
            }

            return View( model );
        }

        #endregion // Get Actions

        #region Post Actions
        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult GetBackupMessages( int secondsToGet )
        {
            // False stands for "not signed in", which a client can tell apart from a message
            // string or an array.
            if ( !User.Identity.IsAuthenticated ) return Json( false );

            string userId = ( User.Identity as CustomIdentity ).Id;

            // The window is relative to server local time, e.g. secondsToGet 30 at 12:00:30 asks
            // for messages since 12:00:00; a negative value puts fromDate in the future.
            DateTime fromDate = DateTime.Now.AddSeconds( -secondsToGet );
            object resp = this._adminService.GetBackupMessages( userId, fromDate );

            if ( resp is BackupMessage[] )
            {
                return Json( resp as BackupMessage[] );
            }
            else
            {
                return Json( "There was a problem retrieving the backup messages. " + resp.ToString() );
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult IsBackupRunning()
        {
            if ( !User.Identity.IsAuthenticated ) return Json( false );
            string userId = ( User.Identity as CustomIdentity ).Id;

            object resp = this._adminService.IsBackupRunning( userId );

            if ( resp is Boolean )
            {
                return Json( Convert.ToBoolean( resp ) );
            }
            else
            {
                return Json( "There was a problem determining if a backup is running. " + resp.ToString() );
            }
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult LastBackupCompleted()
        {
            if ( !User.Identity.IsAuthenticated ) return Json( false );
            string userId = ( User.Identity as CustomIdentity ).Id;

            object resp = this._adminService.LastBackupCompleted( userId );

            // Null means no backup has completed yet, so an empty string is returned instead of an
            // error message.
            if ( resp == null )
            {
                return Json( "" );
            }
            else
            {
                if ( resp is DateTime )
                {
                    return Json( Convert.ToDateTime( resp ) );
                }
                else
                {
                    return Json( "There was a problem determining when the last backup was completed. " + resp.ToString() );
                }
            }
            
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult LastBackupStarted()
        {
            if ( !User.Identity.IsAuthenticated ) return Json( false );
            string userId = ( User.Identity as CustomIdentity ).Id;

            object resp = this._adminService.LastBackupStarted( userId );

            // Same null rule as LastBackupCompleted: "" means no backup has started yet.
            if ( resp == null )
            {
                return Json( "" );
            }
            else
            {
                if ( resp is DateTime )
                {
                    return Json( Convert.ToDateTime( resp ) );
                }
                else
                {
                    return Json( "There was a problem determining when the last backup was started. " + resp.ToString() );
                }
            }
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult RequestBackup( string directory )
        {
            if ( !User.Identity.IsAuthenticated ) return Json( false );
            string userId = ( User.Identity as CustomIdentity ).Id;

            // An empty directory is rejected here, before the service is called.
            if ( string.IsNullOrEmpty( directory ) )
            {
                return Json( "There was a problem requesting a backup. Please specity a destination folder." );
            }

            string resp = this._adminService.RequestBackup( userId, directory );

            // For this call the service returns a string, and null or empty means the request was
            // accepted.
            if ( string.IsNullOrEmpty( resp ) )
            {
                return Json( "" );
            }
            else
            {
                return Json( "There was a problem requesting a backup. " + resp.ToString() );
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult LoadBackupSettings()
        {
            if ( !User.Identity.IsAuthenticated ) return Json( false );
            string userId = ( User.Identity as CustomIdentity ).Id;

            object resp = this._adminService.LoadBackupSettings( userId );

            if ( resp is BackupSettings )
            {
                return Json( resp as BackupSettings );
            }
            else
            {
                return Json( "There was a problem requesting a backup. " + resp.ToString() );
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SaveBackupSettings( string directory, bool enabled, string schedule )
        {
            if ( !User.Identity.IsAuthenticated ) return Json( false );
            string userId = ( User.Identity as CustomIdentity ).Id;

            // A destination is required only when scheduling is enabled; disabled settings may be
            // saved with an empty directory.
            if ( enabled == true && string.IsNullOrEmpty( directory ) )
            {
                return Json( "There was a problem saving the new settings. Please specity a destination folder." );
            }

            // Schedule is passed to the service exactly as the client sent it, with no checks
            // here.
            BackupSettings settings = new BackupSettings()
            {
                Directory = directory,
                Enabled = enabled,
                Schedule = schedule
            };

            // Like RequestBackup, an empty result string means the save succeeded.
            string resp = this._adminService.UpdateBackupSettings( userId, settings );

            if ( string.IsNullOrEmpty( resp ) )
            {
                return Json( "" );
            }
            else
            {
                return Json( "There was a problem saving the new settings. " + resp.ToString() );
            }
        }
        #endregion // Post Actions
    }
}
