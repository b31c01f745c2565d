/*
 * Answers keep-alive calls with an empty AuthKeepAliveResponse via ToOptimizedResult; the class's
 * TokenRequestFilter attribute sees each request before Get runs.
 */
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;

using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class AuthKeepAliveService : Service
    {
        public object Get(AuthKeepAliveRequest request)
        {
            var result = new AuthKeepAliveResponse();

            return RequestContext.ToOptimizedResult(result);
        }
    }
}
