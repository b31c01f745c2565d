using System;
using System.Web;
using System.Net;
using System.Xml;
using System.Security;

using Raven.Client;
using Raven.Client.UniqueConstraints;
using Raven.Abstractions.Data;

using NLog;

using Velrania.Server.Core.Util;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Providers
{
    public class ExternallyManagedAuthenticationProvider : IAuthenticationProvider
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IDocumentStore _store;
        private readonly IInstanceService _instance;
        private readonly DefaultAuthenticationProvider _default;
        
        private Func<HttpRequestBase, string> _usernamefromrequest;
        private Func<HttpListenerRequest, string> _usernamefromlistenerrequest;

        public ExternallyManagedAuthenticationProvider(IDocumentStore store, IInstanceService instance)
        {
            _store = store;
            _instance = instance;
            _default = new DefaultAuthenticationProvider(_store, instance);

            InitializeUsernameLocator(instance);
        }
        
        private void InitializeUsernameLocator(IInstanceService instance)
        {
            var config = instance.Load();
            var settings = config.Settings;
            
            string authType = null;
            string authKey;

            if(settings.TryGetValue("external_auth_type", out authType) && 
               settings.TryGetValue("external_auth_key", out authKey))
            {

                if(authType == "cookie")
                {
                    _usernamefromrequest = req =>
                    {
                        var cookie = req.Cookies.Get(authKey);
                        return cookie != null ? cookie.Value : null;
                    };
                    _usernamefromlistenerrequest = req =>
                    {
                        var cookie = req.Cookies[authKey];
                        return cookie != null ? cookie.Value : null;
                    };
                }
                else if(authType == "header")
                {
                    _usernamefromrequest = req => req.Headers[authKey];
                    _usernamefromlistenerrequest = req => req.Headers[authKey];
                }

            }
        }
        
        public bool Authenticate(ref string username, SecureString password, string sid = null, XmlDocument saml = null)
        {
            if(!string.IsNullOrEmpty(username))
            {
                // if the user is one of the special system users, handle it using the default provider;
                // credentials supplied directly must be verified against the store the same way
                if(username == "admin" || username == "guest" || password != null)
                {
                    return _default.Authenticate(ref username, password, sid);
                }

                User user = null;

                using(var session = _store.OpenSession())
                {
                     // find the user identified by the username we were handed
                    user = session.LoadByUniqueConstraint<User>(x => x.Username, username);
                }

                if(user == null)
                {
                    return false;
                }

                AuthenticationUtil.CheckAccountLockout(_store, username);

                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Performs Velrania authentication from the request of the current HTTP context.
        /// </summary>
        public bool AuthenticateHttpContext(ref string username)
        {
            return AuthenticateHttpRequest(ref username, new HttpRequestWrapper(HttpContext.Current.Request));
        }

        /// <summary>
        /// Performs Velrania authentication within the context of an HTTP Request.
        /// </summary>
        /// <param name="username">The username of the person to be authenticated.</param>
        /// <param name="request">The HTTP request within which authentication is to be performed.</param>
        /// <returns>If the authenticated succeeded, true is returned. Otherwise false is returned.</returns>
        public bool AuthenticateHttpRequest(ref string username, HttpRequestBase request)
        {
            username = _usernamefromrequest(request);
            return Authenticate(ref username, null);
        }

        /// <summary>
        /// Performs Velrania authentication within the context of an HttpListener request.
        /// </summary>
        /// <param name="username">The username of the person to be authenticated.</param>
        /// <param name="request">The HTTP listener request within which authentication is to be performed.</param>
        /// <returns>If the authenticated succeeded, true is returned. Otherwise false is returned.</returns>
        public bool AuthenticateHttpRequest(ref string username, HttpListenerRequest request)
        {
            username = _usernamefromlistenerrequest(request);
            return Authenticate(ref username, null);
        }
    }
}
