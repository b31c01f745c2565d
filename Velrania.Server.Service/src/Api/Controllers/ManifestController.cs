/*
 * Generates a dashboard manifest for the given user id and returns its string form as UTF-8
 * application/xml; any exception becomes a 500 whose reason phrase comes from ExceptionAsError.
 */
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace Velrania.Server.Service.Api.Controllers
{
    public class ManifestController : ApiController
    {
        private readonly IDashboardManifestService _manifests;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ManifestController(IDashboardManifestService manifests)
        {
            _manifests = manifests;
        }

        /// <summary>
        /// With no verb attribute, Web API picks the verb from the method name prefix, so this
        /// action answers POST.
        /// </summary>
        [ActionName("generate")]
        public HttpResponseMessage Post(string userid)
        {
            try
            {
                var gendoc = _manifests.Generate(userid);

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(gendoc.ToString(), Encoding.UTF8, "application/xml")
                };
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }
    }
}
