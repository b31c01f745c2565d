/*
 * Grants access only when the standard check passes and the forms cookie decrypts to a ticket that
 * is not expired and not older than the forms timeout. The ticket's JSON user data must also hold
 * an Id and Token, and the token service must resolve that token back to the same Id. Any failed
 * step denies the request.
 */
using System;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;

using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core.Interfaces;


namespace Velrania.Server.ControlPanel.Filters
{
    public class VelraniaAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Must be set before AuthorizeCore runs, since the token check calls it.
        /// </summary>
        public IAuthenticationTokenService _tokenService { get; set; }

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            var isAuthorized = base.AuthorizeCore(httpContext);
            if (isAuthorized)
            {
                string cookieName = FormsAuthentication.FormsCookieName;
                if (!httpContext.User.Identity.IsAuthenticated || httpContext.Request.Cookies == null || httpContext.Request.Cookies[cookieName] == null)
                {
                    return false;
                }
                var cookie = httpContext.Request.Cookies[cookieName];
                var ticket = FormsAuthentication.Decrypt(cookie.Value);
                if (ticket.Expired)
                {
                    return false;
                }

                var issueDate = ticket.IssueDate;
                // Age is measured from IssueDate, so a ticket issued more than
                // FormsAuthentication.Timeout minutes ago is refused even if its own expiration is
                // later.
                if (issueDate.AddMinutes(FormsAuthentication.Timeout.TotalMinutes) < DateTime.Now)
                {
                    return false;
                }

                var serializer = new JavaScriptSerializer();
                var customIdentity = serializer.Deserialize<CustomIdentity>(ticket.UserData);
                if (String.IsNullOrEmpty(customIdentity.Id) || String.IsNullOrEmpty(customIdentity.Token))
                {
                    return false;
                }

                var tokenUserId = _tokenService.ResolveUserId(customIdentity.Token);
                if (String.IsNullOrEmpty(tokenUserId))
                {
                    return false;
                }
                // The ids are compared without regard to case; a token that belongs to another
                // user is refused.
                if (!String.Equals(tokenUserId, customIdentity.Id, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }
            return isAuthorized;
        }

    }

}
