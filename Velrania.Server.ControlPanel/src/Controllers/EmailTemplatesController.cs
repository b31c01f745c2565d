/*
 * Shows and saves three email templates through the administration service. The GET action loads
 * the ids "email/1", "email/3" and "email/2" into the model's AddUser, InviteUser and
 * ForgotPassword, in that order. The first result that is not an EmailTemplate stops the loading,
 * is shown as a model error and returns the partly filled model. The POST action writes the
 * templates back in the same order and stops at the first failure. Both actions pass "user/1" as
 * the acting identity, not the signed-in user's id.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Administration;
using AutoMapper;
using Velrania.Server.Core;


namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
    public class EmailTemplatesController : Controller
    {
        private readonly IAdministrationService _adminService;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;

        public EmailTemplatesController(IAdministrationService adminService, IHubService hubs, IMappingEngine mapper)
        {
            _adminService = adminService;
            _mapper = mapper;
            _hubs = hubs;
        }

        // Sets our custom temp data provider which keeps values in cookies.
        protected override ITempDataProvider CreateTempDataProvider()
        {
            // If the identity is not a CustomIdentity, the cast gives null and reading Id throws.
            // An exception from the constructor also lands in the catch, which falls back to the
            // framework's default provider.
            try
            {
                return new CookieTempDataProvider(_mapper, _hubs, (User.Identity as CustomIdentity).Id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        [HttpGet]
        public ActionResult Index()
        {
            var username = (User.Identity as CustomIdentity).Id;
            var model = new EmailTemplatesModel();

            var output1 = _adminService.LoadEmailTemplate("user/1", "email/1");
            // LoadEmailTemplate returns an object, and anything other than an EmailTemplate counts
            // as a failure; its ToString text becomes the message.
            if (!(output1 is EmailTemplate))
            {
                ModelState.AddModelError("", string.Concat("Unable to load email templates. ", output1.ToString()));
                // Returning early here leaves every template after the failing one at the model's
                // default value.
                return View(model);
            }
            model.AddUser = output1 as EmailTemplate;

            var output2 = _adminService.LoadEmailTemplate("user/1", "email/3");
            if (!(output2 is EmailTemplate))
            {
                ModelState.AddModelError("", string.Concat("Unable to load email templates. ", output2.ToString()));
                return View(model);
            }
            model.InviteUser = output2 as EmailTemplate;

            var output3 = _adminService.LoadEmailTemplate("user/1", "email/2");
            if (!(output3 is EmailTemplate))
            {
                ModelState.AddModelError("", string.Concat("Unable to load email templates. ", output3.ToString()));
                return View(model);
            }
            model.ForgotPassword = output3 as EmailTemplate;

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Index(EmailTemplatesModel model)
        { 
            var username = (User.Identity as CustomIdentity).Id;

            var output1 = _adminService.UpdateEmailTemplate("user/1", "email/1", model.AddUser.Body, model.AddUser.Subject);
            // UpdateEmailTemplate reports success with a null or empty string, and any other text
            // is an error message. Updates written before a failure stay written.
            if (!string.IsNullOrEmpty(output1))
            {
                ModelState.AddModelError("", string.Concat("Unable to update Add User template. ", output1.ToString()));
                return View(model);
            }

            var output2 = _adminService.UpdateEmailTemplate("user/1", "email/3", model.InviteUser.Body, model.InviteUser.Subject);
            if (!string.IsNullOrEmpty(output2))
            {
                ModelState.AddModelError("", string.Concat("Unable to update Invite User template. ", output2.ToString()));
                return View(model);
            }

            var output3 = _adminService.UpdateEmailTemplate("user/1", "email/2", model.ForgotPassword.Body, model.ForgotPassword.Subject);
            if (!string.IsNullOrEmpty(output3))
            {
                ModelState.AddModelError("", string.Concat("Unable to update Forgot Password template. ", output3.ToString()));
                return View(model);
            }

            // This is reached only when all three updates have succeeded.
            ViewBag.Message = "Successfully updated email templates.";
            return View(model);
        }
    }
}
