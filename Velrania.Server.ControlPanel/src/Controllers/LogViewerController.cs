/*
 * Serves the log viewer pages to signed-in administrators. Index loads the current user's recent
 * log events when the page opens, and Refresh returns later events as JSON for the page to poll.
 * Both ask the administration service with the caller's identity id, and treat any result that is
 * not an event array as an error message. Temp data is kept in a per-user cookie provider when one
 * can be built.
 */
using AutoMapper;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.ControlPanel.Models;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Velrania.Server.ControlPanel.Filters;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
    public class LogViewerController : Controller
    {
        #region Private Fields

        private const int _pageSize = 50;
        private readonly IAdministrationService _adminService;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;

        #endregion Private Fields

        #region Public Constructors

        public LogViewerController(IAdministrationService adminService, IHubService hubs, IMappingEngine mapper)
        {
            this._adminService = adminService;
            _hubs = hubs;
            this._mapper = mapper;
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Binds the cookie provider to the current user's id. If the identity is not a
        /// CustomIdentity, the cast yields null and reading Id throws. Any such failure falls back
        /// to the framework's default provider.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                return new CookieTempDataProvider(
                        _mapper,
                        _hubs,
                        (User.Identity as Models.CustomIdentity).Id
                    );
            }
            catch
            {
                return base.CreateTempDataProvider();
            }

        }

        #endregion Protected Methods

        #region Public Methods

        [HttpGet]
        public ActionResult Index()
        {
            var userId = (User.Identity as CustomIdentity).Id;
            // A null lower bound asks for the initial set rather than events after a given point.
            var result = this._adminService.RequestLogEntries(userId, null);

            // The service returns a plain object. Anything other than an event array is shown
            // through its ToString as a page-level error, and the view is rendered without a
            // model.
            if (!(result is RemoteLogEvent[]))
            {
                ModelState.AddModelError(string.Empty, "There was a problem retrieving the log events. " + result.ToString());
                return View();
            }

            var model = new LogViewerModel();
            // Reverses the order the service returns before handing the events to the view.
            model.Events = (result as RemoteLogEvent[]).Reverse().ToArray();
            return View(model);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult Refresh(int since)
        {
            // Answers false as JSON for an unauthenticated caller. A failed lookup answers with a
            // message string and success answers with an array, so the client must tell these
            // three shapes apart.
            if (!User.Identity.IsAuthenticated)
            {
                return Json(false);
            }

            var userId = (User.Identity as CustomIdentity).Id;
            var result = this._adminService.RequestLogEntries(userId, since);

            if (!(result is RemoteLogEvent[]))
            {
                return Json("There was a problem retrieving the log events. " + result.ToString());
            }
            var data = (result as RemoteLogEvent[]).Reverse().ToArray();
            return Json(data);
        }

        #endregion Public Methods
    }
}
