/*
 * Answers an anonymous GET at the root with 302 Found and the relative Location "login", which
 * sends browsers to the login page.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Velrania.Server.WebViewer.Controllers
{
    public class RootController : ApiController
    {
        [AllowAnonymous]
        [HttpGet]
        public HttpResponseMessage Index()
        {
            return new HttpResponseMessage(HttpStatusCode.Found)
            {
                Headers =
                {
                    Location = new Uri("login", UriKind.Relative)
                }
            };
        }
    }
}
