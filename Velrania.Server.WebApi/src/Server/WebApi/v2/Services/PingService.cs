/*
 * Reports the server version from the loaded instance settings and, when the client asks for info,
 * where to authenticate. If loading the instance throws, the method returns a 503 Service Unavailable
 * result instead of a PingResponse.
 */
using System;
using System.Net;
using Autofac;
using AutoMapper;
using ServiceStack.ServiceInterface;
using ServiceStack.CacheAccess;
using ServiceStack.Common.Utils;
using ServiceStack.Common.Web;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models.Dto.v2;
using Velrania.Server.WebApi.Extensions;
using Velrania.Server.WebApi.Auth;

namespace Velrania.Server.WebApi.v2.Services
{
    /// <summary>
    /// Unlike the other services here, this class carries no TokenRequestFilter attribute.
    /// </summary>
    public class PingService : Service
    {
        private IInstanceService _instance;

        public PingService(IInstanceService instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Provides instance information and API capability to client devices.
        /// </summary>
        /// <param name="request">A ping request object.</param>
        /// <returns>A <see cref="PingResponse"/> object.</returns>
        public object Get(PingRequest request)
        {
            Instance instance;

            try
            {
                instance = _instance.Load();
            }
            catch
            {
                // Any exception from Load is caught and turned into this status value, so no
                // version is read.
                return new HttpResult(HttpStatusCode.ServiceUnavailable, "Service Unavailable");
            }

            var response = new PingResponse()
            {
                Version = instance.Settings["version"],
                
            };

            // AuthLocation is only filled when the Info flag is set; it is the route root with
            // /auth appended.
            if (request.Info)
            {
                response.AuthLocation = Request.GetRouteRoot() + "/auth";
            }

            return response;
        }
    }
}
