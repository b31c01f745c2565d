/*
 * Answers ping requests with the version from the loaded instance settings and, when Info is set,
 * tells the client where and how to sign in. The document store is consulted only to decide
 * whether this user needs default sign-in.
 */
using System.Net;
using Velrania.Server.Core;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models.Dto.v3;

using Raven.Client;

using ServiceStack.Common.Web;
using ServiceStack.Logging;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v3.Services
{
    public class PingService : Service
    {
        private IDocumentStore _store;
        private IInstanceService _instance;

        public PingService(IDocumentStore store, IInstanceService instance)
        {
            _store = store;
            _instance = instance;
        }

        public object Get(PingRequest request)
        {
            Instance instance;
            // Any exception from Load becomes a 503, so a failed instance lookup reaches the
            // client as the service being down.
            try
            {
                instance = _instance.Load();
            }
            catch
            {
                return new HttpError(HttpStatusCode.ServiceUnavailable, "Service unavailable");
            }

            var response = new PingResponse
            {
                Version = instance.Settings["version"]
            };

            if (request.Info)
            {
                bool defaultAuth;

                response.AuthLocation = Request.GetRouteRoot() + "/auth";
                defaultAuth = AuthenticationUtil.UserNeedsDefaultAuth(_store, request.User);

                // ADFS details go out only for adfs instances and for users who don't need default
                // sign-in; all others get just AuthLocation.
                if (instance.Settings["authtype"] == "adfs" && !defaultAuth)
                {
                    // The {{ STS }} and {{ AUDIENCE_URI }} placeholders are filled from settings,
                    // and endpoint E gives STS E/adfs/services/trust/13/UsernameMixed.
                    response.Adfs = new Adfs()
                    {
                        Server = instance.Settings["adfs_sts_endpoint"],
                        STS = string.Format("{0}/adfs/services/trust/13/UsernameMixed", instance.Settings["adfs_sts_endpoint"]),
                        Template = instance.Settings["adfs_sts_template"]
                            .Replace("{{ STS }}", instance.Settings["adfs_sts_endpoint"])
                            .Replace("{{ AUDIENCE_URI }}", instance.Settings["adfs_audience_uri"])
                    };
                }
            }

            return RequestContext.ToOptimizedResult(response);
        }
    }
}
