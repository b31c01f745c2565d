/*
 * Serves the browser viewer through ASP.NET Web API: login and logout flows, redirects into the
 * home page, the list and related-content pages, the dashboard runtime, bundled CSS and scripts,
 * theme assets and JSON tile data. Most actions first get a token from GetToken, which tries
 * request credentials, the auth cookie, the Windows identity and a guest account as its flags
 * allow, and caches token-to-user-id pairs. GetHubs turns the user's manifest into a cached hub
 * tree that the JSON builders and Dashboard filter. Pages are template files whose bracketed
 * placeholders receive theme URLs, theme.json colours and request values.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Helpers;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using Autofac;
using AutoMapper;
using Velrania.Server.Core;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.WebViewer.ModelBinders;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Selectors;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Web;
using Newtonsoft.Json;
using Raven.Client;
using ServiceStack.CacheAccess;
using ServiceStack.CacheAccess.Providers;
using ServiceStack.Common;

#endregion

namespace Velrania.Server.WebViewer.Controllers
{
    /// <summary>
    /// Most actions work on the request through HttpContext.Current rather than the Web API request
    /// message, so the controller depends on ASP.NET hosting. Actions marked AllowAnonymous do
    /// their own token checks and answer with redirects to /viewer/login, 403 or 204. Actions
    /// marked Authorize require an authenticated request before GetToken's Windows branch runs.
    /// </summary>
    public class ViewerController : ApiController
    {
        #region Fields

        private readonly IDocumentStore _store;
        private readonly IInstanceService _instance;
        /// <summary>
        /// Authentication providers, each created on first use of Value. AdfsLogin picks one by its
        /// metadata. The other paths let AuthenticationUtil.ResolveProvider choose, passing either
        /// a user name or null.
        /// </summary>
        private readonly IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;
        private readonly IAuthenticationTokenService _tokens;
        private readonly IDashboardManifestService _manifests;
        private readonly IHubService _hubs;
        private readonly IKpiService _kpis;
        private readonly IDashboardGroupService _groups;
        private readonly IDashboardService _dashboards;
        private readonly IMappingEngine _mapper;
        private readonly IAssetService _assets;
        /// <summary>
        /// Shared cache addressed with UrnId keys for several kinds of entry: the theme dictionary
        /// per user ("servertheme"), token to user id ("token"), the hub tree per user
        /// ("getmanifest"), asset access results, asset bytes, and the guest-availability flag
        /// ("hasguest"). Most entries expire after ViewerApplication.CacheTimeout seconds; the
        /// guest flag is set without an expiry.
        /// </summary>
        private readonly ICacheClient _cache;
        private readonly IAdministrationService _administration;

        #endregion

        #region Constructors

        /// <summary>
        /// Receives every collaborator through constructor injection and stores each one unchanged.
        /// No argument is checked, so a null dependency only fails when an action first uses it.
        /// </summary>
        public ViewerController(
            IDocumentStore store,
            IInstanceService instance,
            IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers,
            IAuthenticationTokenService tokens,
            IDashboardManifestService manifests,
            IHubService hubs,
            IKpiService kpis,
            IDashboardGroupService groups,
            IDashboardService dashboards,
            IMappingEngine mapper,
            IAssetService assets,
            ICacheClient cache,
            IAdministrationService administration)
        {
            _store = store;
            _instance = instance;
            _providers = providers;
            _tokens = tokens;
            _manifests = manifests;
            _hubs = hubs;
            _kpis = kpis;
            _groups = groups;
            _dashboards = dashboards;
            _mapper = mapper;
            _assets = assets;
            _cache = cache;
            _administration = administration;
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Returns a user's theme assets as a dictionary. It reads the shared cache first; on a
        /// miss it asks the asset service for every "theme" asset on the server and the user's hubs
        /// (page size Int32.MaxValue, offset 0, total count discarded) and caches the result for
        /// CacheTimeout seconds. Callers treat the ":Server" key as the server-wide theme.
        /// GetThemeId counts the keys that do not start with ':' as hub themes.
        /// </summary>
        private IDictionary<String, Velrania.Server.Core.Dto.AssetDto> GetServerTheme(string userid)
        {
            int totalCount;
            var serverThemeCacheKey = UrnId.CreateWithParts("servertheme", userid);
            var serverTheme = _cache.Get<Dictionary<String, Velrania.Server.Core.Dto.AssetDto>>(serverThemeCacheKey);
            if (serverTheme == null)
            {
                // The service result is converted with 'as', so any dictionary type other than
                // Dictionary<String, AssetDto> comes back as null here.
                serverTheme = _assets.GetFirstForServerAndHubs(userid, "theme", Int32.MaxValue, 0, out totalCount, false) as Dictionary<String, Velrania.Server.Core.Dto.AssetDto>;
                _cache.Set(serverThemeCacheKey, serverTheme, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
            }
            return serverTheme;
        }

        #endregion

        #region Action Methods


        /// <summary>
        /// Streams a file from the server-wide theme for pages without a user, such as the login
        /// page, whose asset prefix points here when GetThemeAssetUrlPrefix finds a ":Server"
        /// entry. The theme is looked up under the "user/1" id, and asset access is checked for
        /// that id, not for the caller. A rejected key, a missing theme or a missing item all
        /// answer 404.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage ServerThemeAsset(string key)
        {
            var serverTheme = GetServerTheme("user/1");
            // Only letters, digits, '-' and '.' are allowed in the key. "Html-Style.css" passes,
            // while "../x" or a null key goes straight to 404. Char.IsLetterOrDigit also accepts
            // non-ASCII letters.
            if (key != null && key.All(c => Char.IsLetterOrDigit(c) || c == '-' || c == '.'))
            {
                if (serverTheme != null && serverTheme.ContainsKey(":Server") && serverTheme[":Server"] != null)
                {
                    var id = serverTheme[":Server"].Id;
                    var res = GetAsset("user/1", id, key);
                    // GetAsset hands back a stream factory only when access is granted and the
                    // item is a stream. Any other outcome is null, which reaches the 404 below.
                    if (res is Func<Stream>)
                    {
                        var message = new HttpResponseMessage(HttpStatusCode.OK)
                                          {Content = new StreamContent((res as Func<Stream>)())};
                        // The content type comes from the key's extension, compared in lower case.
                        // "LOGO.PNG" gives image/png, "bg.jpg" gives image/jpeg and
                        // "Html-Style.css" gives text/css. Anything else, including ".jpeg" or
                        // ".gif", falls back to application/octet-stream.
                        if (key.ToLowerInvariant().EndsWith(".png"))
                        {
                            message.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                        }
                        else if (key.ToLowerInvariant().EndsWith(".jpg"))
                        {
                            message.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                        }
                        else if (key.ToLowerInvariant().EndsWith(".css"))
                        {
                            message.Content.Headers.ContentType = new MediaTypeHeaderValue("text/css");
                        }
                        else
                        {
                            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        }
                        return message;
                    }
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Returns the tile data for the list page as JSON. A "token" value in the request wins;
        /// HttpRequest's indexer looks at the query string, form, cookies and server variables.
        /// Without one, GetToken runs its default chain. The hub, group and name values narrow the
        /// result through GenerateJsonData. No token or no resolvable user answers 403, and a
        /// failure while building the data answers 500 with the exception text.
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage JsonData()
        {
            var httpContext = HttpContext.Current;
            var req = httpContext.Request;

            var token = req["token"];
            var hubFilter = req["hub"];
            var groupFilter = req["group"];
            var nameFilter = req["name"];

            // userid stays null when the token came from the request, and only GetToken fills it.
            // The check below therefore calls ResolveUserId only for request tokens.
            string userid = null;
            if (string.IsNullOrEmpty(token))
            {
                token = GetToken(ref userid);
            }

            if (!string.IsNullOrEmpty(token))
            {
                if (userid == null)
                {
                    // A token the service cannot resolve gives null or empty here and falls
                    // through to the 403.
                    userid = _tokens.ResolveUserId(token);
                }
                if (!string.IsNullOrEmpty(userid))
                {
                    try
                    {
                        return new HttpResponseMessage(HttpStatusCode.OK)
                                   {
                                       Content =
                                           new StringContent(GenerateJsonData(userid, token, hubFilter, groupFilter, nameFilter),
                                                             Encoding.UTF8, "application/javascript")
                                   };
                    }
                    catch (Exception ex)
                    {
                        return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                                   {Content = new StringContent(ex.ToString(), Encoding.UTF8, "text/plain")};
                    }
                }
            }
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Returns JSON data for a related content view
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage RelatedJsonData()
        {
            // Follows the same token steps as JsonData but passes the "id" value to
            // GenerateRelatedJsonData. An id that matches no KPI in the user's hubs still returns
            // 200, with an object whose main KPI is left unset.
            var httpContext = HttpContext.Current;
            var req = httpContext.Request;

            var token = req["token"]; //the token string of authentication
            var kpiId = req["id"]; //the id of KPI

            string userid = null;
            if (string.IsNullOrEmpty(token))
            {
                token = GetToken(ref userid);
            }

            if (!string.IsNullOrEmpty(token))
            {
                if (userid == null)
                {
                    userid = _tokens.ResolveUserId(token);
                }
                if (!string.IsNullOrEmpty(userid))
                {
                    //return the JSON data
                    try
                    {
                        return new HttpResponseMessage(HttpStatusCode.OK)
                        {
                            Content =
                                new StringContent(GenerateRelatedJsonData(userid, token, kpiId),
                                Encoding.UTF8, "application/javascript")
                        };
                    }
                    catch (Exception ex)
                    {
                        return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                        { Content = new StringContent(ex.ToString(), Encoding.UTF8, "text/plain") };
                    }
                }
            }

            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Redirects to home or login depending only on whether GetToken finds a user id. The token
        /// it returns is discarded and no cookie is written here, so a user name and password in
        /// the request lead to home without keeping the new token.
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Index()
        {
            string userid = null;

            GetToken(ref userid);

            if (!string.IsNullOrEmpty(userid))
            {
                return new HttpResponseMessage(HttpStatusCode.Found)
                           {Headers = {Location = new Uri("/viewer/home", UriKind.Relative)}};
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.Found)
                           {Headers = {Location = new Uri("/viewer/login", UriKind.Relative)}};
            }
        }

        /// <summary>
        /// Redirects the user to the KPI viewer
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage KPI()
        {
            // Alias that behaves exactly like KPIs.
            return KPIs();
        }

        /// <summary>
        /// Redirects the user to the KPI viewer
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage KPIs()
        {
            string userid = null; //the user id is not relevant here

            // Uses the default chain (request credentials, cookie, Windows) without the guest
            // fallback. An empty token ends in the login redirect of KPIs(token).
            var token = GetToken(ref userid);

            return KPIs(token);
        }

        /// <summary>
        /// Redirects the user to the KPI viewer
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage KPIs(string token)
        {
            // The token is written to the cookie without being checked; validation happens when
            // the browser follows the redirect to /viewer/home. The caller's query string is
            // carried along, so "?hub=Sales" turns the target into
            // "/viewer/home?active=kpis&hub=Sales".
            if (!string.IsNullOrEmpty(token))
            {
                var response = new HttpResponseMessage(HttpStatusCode.Found); // 302
                SetTokenCookie(token);
                response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/home?active=kpis");
                return response;
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.Found) // 302
                           {Headers = {Location = new Uri("/viewer/login", UriKind.Relative)}};
            }
        }

        /// <summary>
        /// Redirects the user to the KPI viewer with public credentials
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage PublicKPIs()
        {
            string userid = null; //the user id is not relevant here

            // Only the guest branch runs, so the result is a guest token or empty. An empty token
            // answers 204.
            var token = GetToken(false, false, false, true, ref userid);

            if (!string.IsNullOrEmpty(token))
            {
                return KPIs(token);
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }

        /// <summary>
        /// Redirects the user to the KPI viewer with cookie/windows credentials
        /// </summary>
        [Authorize, HttpGet]
        public HttpResponseMessage UserKPIs()
        {
            string userid = null; //the user id is not relevant here

            // Only the Windows branch runs. When the provider does not accept the account name and
            // SID, the answer is 401.
            var token = GetToken(false, false, true, false, ref userid);

            if (!string.IsNullOrEmpty(token))
            {
                return KPIs(token);
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
        }

        /// <summary>
        /// Endpoint for logging in with AD FS (federated)
        /// </summary>
        [AllowAnonymous, HttpPost]
        public HttpResponseMessage AdfsLogin()
        {
            // Handles the POST that AD FS sends back after sign-in. It continues only when the
            // request is a WS-Federation sign-in response, the instance uses "adfs" auth and an
            // ADFS provider is registered. The provider reads the response from the current
            // context and supplies the user id. On success a token is issued, stored in the
            // cookie, and the browser is redirected to /viewer/home; every other path answers 403.
            var httpContext = HttpContext.Current;

            var fam = new WSFederationAuthenticationModule();

            if (fam.IsSignInResponse(httpContext.Request))
            {
                var instance = _instance.Load();

                if (instance == null)
                {
                    // A missing instance raises a bare Exception that this action does not catch.
                    throw new Exception();
                }

                if (instance.Settings["authtype"] == "adfs")
                {
                    var provider = _providers.FirstOrDefault((x) => x.Metadata.Provider == AuthenticationProvider.ADFS);

                    if (provider != null)
                    {
                        string userid = null; // will be populated upon authentication
                        if (provider.Value.AuthenticateHttpContext(ref userid))
                        {
                            var token = _tokens.Generate(userid);
                            SetTokenCookie(token);
                            return new HttpResponseMessage(HttpStatusCode.Found) // 302
                                       {Headers = {Location = new Uri("/viewer/home", UriKind.Relative)}};
                        }
                    }
                }
            }

            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Chooses the sign-in route. A browser holding the public-login cookie and sending a
        /// Referer gets a guest token and is sent back where it came from. Otherwise the instance's
        /// "authtype" setting selects one of three routes: a redirect to AD FS, external
        /// authentication of the current request, or rendering Login.html. Any exception inside the
        /// try block, including a missing instance, renders NotReady.html with status 200.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Login()
        {
            var httpContext = HttpContext.Current;

            if (httpContext.Request.Cookies.AllKeys.Contains(GUEST_USER_COOKIE) // Static page will poke cookie to distinguish a public login
                && httpContext.Request.UrlReferrer != null) // Referrer cannot be zero
            {
                // If no guest token can be issued, the code falls through to the normal login
                // handling below.
                var token = _tokens.Generate(GUEST_USER);

                if (!string.IsNullOrEmpty(token))
                {
                    SetTokenCookie(token);
                    return new HttpResponseMessage(HttpStatusCode.Found) // 302
                               {Headers = {Location = httpContext.Request.UrlReferrer}};
                }
            }

            try
            {
                var instance = _instance.Load();

                if (instance == null)
                {
                    throw new Exception();
                }

                // AD FS
                if (instance.Settings["authtype"] == "adfs")
                {
                    var adfs_sts_endpoint = instance.Settings["adfs_sts_endpoint"];
                    var adfs_audience_uri = instance.Settings["adfs_audience_uri"];

                    var me = new Uri(string.Format(
                        "{0}://{1}{2}",
                        HttpContext.Current.Request.Url.Scheme,
                        HttpContext.Current.Request.Url.Host,
                        HttpContext.Current.Request.Url.IsDefaultPort
                            ? "" : ":" + HttpContext.Current.Request.Url.Port.ToString()));

                    // Builds the WS-Federation sign-in request: wa=wsignin1.0, the audience URI as
                    // wtrealm, and this server's AdfsLogin action as wreply, so AD FS posts its
                    // answer to AdfsLogin.
                    var loginUrl = string.Format(
                                "{0}/adfs/ls?wa=wsignin1.0&wtrealm={1}&wreply={2}viewer/adfslogin",
                                adfs_sts_endpoint,
                                adfs_audience_uri,
                                me);

                    return new HttpResponseMessage(HttpStatusCode.Found) // 302 (by default Redirect() method will be interpreted as 301)
                               {Headers = {Location = new Uri(loginUrl)}};
                }

                // E-TRUST
                if (instance.Settings["authtype"] == "external")
                {
                    // The external provider is resolved without a user name and authenticates from
                    // the wrapped request. A rejection answers 403 instead of showing the login
                    // page.
                    var provider = AuthenticationUtil.ResolveProvider(_providers, _store, null);

                    string userId = null; // will be populated if successfull
                    if (provider.Value.AuthenticateHttpRequest(ref userId, new HttpRequestWrapper(httpContext.Request)))
                    {
                        var token = _tokens.Generate(userId);
                        SetTokenCookie(token);

                        return new HttpResponseMessage(HttpStatusCode.Found) // 302
                                   {Headers = {Location = new Uri("/viewer/home", UriKind.Relative)}};
                    }

                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
                }

                // Whether a guest account exists is learned by trying to issue a guest token; the
                // token itself is not used. The answer is cached as the string "True" or "False"
                // with no expiry, so later renders reuse it until the cache drops the entry.
                var hasGuestKey = UrnId.CreateWithParts("hasguest");
                var hasGuestString = _cache.Get<string>(hasGuestKey);

                if (hasGuestString == null)
                {
                    hasGuestString = (!string.IsNullOrEmpty(_tokens.Generate(GUEST_USER))).ToString();
                    _cache.Set(hasGuestKey, hasGuestString);
                }

                var hasGuest = Boolean.Parse(hasGuestString);
                var theme = GetThemeAssetUrlPrefix();
                string antiForgeryTokens;
                string antiForgeryCookieValue;
                // Creates a fresh anti-forgery pair. The cookie value goes into the anti-forgery
                // cookie and the form-field markup replaces [ANTI_FORGERY], so that
                // AntiForgery.Validate in the POST Login can compare the two. A failure while
                // setting the cookie is ignored.
                AntiForgery.GetTokens(null, out antiForgeryCookieValue, out antiForgeryTokens);
                try
                {
                    HttpContext.Current.Response.SetCookie(new HttpCookie(AntiForgeryConfig.CookieName) { Value = antiForgeryCookieValue });
                }
                catch
                {
                }

                // ReadText returns an empty string when the template cannot be read, so a missing
                // Login.html gives an empty 200 page instead of an exception. The theme prefix
                // ends in "key=" or '/', so file names are appended to it directly.
                var response = ReadText(httpContext.Server.MapPath("~/Content/Templates/Login.html"));
                response = new StringBuilder(response)
                    .Replace("[GUEST_BUTTON_CLASS]", hasGuest ? "guest" : "hidden")
                    .Replace("[BRAND_CSS_FILE]", theme + "Html-Style.css")
                    .Replace("[BACKGROUND_IMAGE]", theme + "Html-Background-1366x768.png")
                    .Replace("[LOGO_IMAGE]", theme + "Html-Logo-225x45.png")
                    .Replace("[LOGO_RETINA_IMAGE]", theme + "Html-Logo-225x45@2x.png")
                    .Replace("[SPINNER_IMAGE]", theme + "Html-Spinner-42x42.png")
                    .Replace("[ANTI_FORGERY]", antiForgeryTokens)
                    .Replace("[CUSTOM_BACKGROUND_CSS]", GetCustomBackgroundCss())
                    .ToString();
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(response, Encoding.UTF8, "text/html") };
            }
            catch
            {
                // Reached for any exception in the try block, such as a missing instance or a
                // failing service call.
                var response = ReadText(httpContext.Server.MapPath("~/Content/Templates/NotReady.html"));
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(response, Encoding.UTF8, "text/html") };
            }
        }

        /// <summary>
        /// Login endpoint for consumers of the API
        /// </summary>
        [HttpPost, AllowAnonymous]
        public HttpResponseMessage Login([ModelBinder(typeof(LoginRequestModelBinder))]LoginRequest creds)
        {
            // Anti-forgery validation runs first, comparing the cookie and form field issued by
            // the GET Login; a mismatch throws before any credential is read. A null user or
            // password answers 403 without contacting a provider.
            var httpContext = HttpContext.Current;
            AntiForgery.Validate();

            var username = creds.user;
            var password = creds.password;

            if (username != null && password != null)
            {
                var provider = AuthenticationUtil.ResolveProvider(_providers, _store, username);

                try
                {
                    // The provider may rewrite the user name through the ref argument, and the
                    // token is issued for the returned value. The token goes back both as a cookie
                    // and as the text/plain body. A locked-out account answers 403; other provider
                    // exceptions are not caught here.
                    if (provider.Value.Authenticate(ref username, password, null, null))
                    {
                        var token = _tokens.Generate(username);
                        SetTokenCookie(token);
                        return new HttpResponseMessage(HttpStatusCode.OK)
                                   {
                                       Content =
                                           new StringContent(token, Encoding.UTF8, "text/plain")
                                   };
                    }
                }
                catch (AccountLockedOutException)
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
                }
            }
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Revokes the current token with the token service when one is found and expires both the
        /// auth cookie and the public-login cookie. It then ends the session either at AD FS or by
        /// redirecting to the login page. The instance is loaded only after the cookies are
        /// written, so a missing instance still clears them before the bare Exception is thrown.
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Logout()
        {
            var httpContext = HttpContext.Current;

            string userid = null; //the user id is not relevant here
            var token = GetToken(ref userid);

            if (!String.IsNullOrEmpty(token))
            {
                _tokens.Remove(token);
            }

            // These two are needed for instant browser state clean-up
            httpContext.Response.SetCookie(new HttpCookie(AUTH_TOKEN_COOKIE) { Value = string.Empty, Expires = DateTime.Now.AddDays(-1) });
            httpContext.Response.SetCookie(new HttpCookie(GUEST_USER_COOKIE) { Value = string.Empty, Expires = DateTime.Now.AddDays(-1) });

            var instance = _instance.Load();

            if (instance == null) { throw new Exception(); }

            // AD FS
            if (instance.Settings["authtype"] == "adfs")
            {
                var adfs_sts_endpoint = instance.Settings["adfs_sts_endpoint"];
                var adfs_audience_uri = instance.Settings["adfs_audience_uri"];

                // The sign-out URL mirrors the sign-in one, using wa=wsignout1.0 and the same
                // realm. FederatedSignOut works on the current HttpContext response, and the
                // action then returns an empty 200.
                var logOffUrl = string.Format(
                           "{0}/adfs/ls?wa=wsignout1.0&wtrealm={1}",
                           adfs_sts_endpoint,
                           adfs_audience_uri);

                WSFederationAuthenticationModule.FederatedSignOut(new Uri(logOffUrl), null);
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.Found) // 302
                           { Headers = { Location = new Uri("/viewer/login", UriKind.Relative) } }; // redirect to login page afterwards
            }
        }

        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Dashboard()
        {
            // Default chain. The user id it finds is ignored, because Dashboard(token) resolves
            // the token again.
            string userid = null;
            var token = GetToken(ref userid);

            return Dashboard(token);
        }

        /// <summary>
        /// Resolves the user from the token on every call, without the cache lookup, and redirects
        /// to login when that fails. With a "name" value it searches the user's hub tree and
        /// redirects to the matching dashboard URL. Otherwise the extension of the request path
        /// decides what is served: none returns the runtime HTML, ".js" and ".css" return the
        /// matching runtime part with a one-year cache lifetime, and any other extension answers
        /// 404.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Dashboard(string token)
        {
            string userid = null;
            if (!string.IsNullOrEmpty(token))
            {
                userid = _tokens.ResolveUserId(token);
            }

            if (string.IsNullOrEmpty(userid))
            {
                return new HttpResponseMessage(HttpStatusCode.Found) // 302
                           {Headers = {Location = new Uri("/viewer/login", UriKind.Relative)}};
            }
            else
            {
                var httpContext = HttpContext.Current;
                var req = httpContext.Request;

                var hubFilter = req["hub"];
                var groupFilter = req["group"];
                var name = req["name"];

                if (!string.IsNullOrEmpty(name))
                {
                    var hubs = GetHubs(userid);
                    // Hub, group and dashboard names are compared after ToLower. GetHubs delivers
                    // hubs sorted by name and groups by index, so the first match in that order
                    // wins. With no hub filter and a "Sales" dashboard in both hub "Alpha" and hub
                    // "Beta", the one in "Alpha" is chosen.
                    foreach (var hub in hubs.Where(h => string.IsNullOrEmpty(hubFilter) || h.Name.ToLower() == hubFilter.ToLower()))
                    {
                        if (hub.Groups != null)
                        {
                            foreach (var group in hub.Groups.Where(g => string.IsNullOrEmpty(groupFilter) || g.Name.ToLower() == groupFilter.ToLower()))
                            {
                                if (group.Dashboards != null)
                                {
                                    var dashb = group.Dashboards.FirstOrDefault(d => d.Name.ToLower() == name.ToLower());
                                    if (dashb != null)
                                    {
                                        //  return dashboard, redirect to be more accurate
                                        var responseDashboard = new HttpResponseMessage(HttpStatusCode.Found);
                                        // The relative dashboard link is resolved against the
                                        // current URL, which replaces its last path segment.
                                        // "/viewer/dashboard?name=x" plus
                                        // "dashboard?dashboardguid=G&v=T" becomes
                                        // "/viewer/dashboard?dashboardguid=G&v=T".
                                        responseDashboard.Headers.Location = new Uri(HttpContext.Current.Request.Url, GetUrlForDashboard(dashb));

                                        // JIT workaround
                                        {
                                            SetTokenCookie(token);
                                        }

                                        return responseDashboard;
                                    }
                                }
                            }
                        }
                    }
                    // A name that matches nothing under the hub and group filters answers 404.
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }

                // The extension comes from the request's file path and is compared
                // case-sensitively. "/viewer/dashboard" has none and gets the HTML, and
                // "/viewer/dashboard/webviewer.js" gets JavaScript. A path ending in ".JS" reaches
                // the 404.
                var extension = Path.GetExtension(req.FilePath);
                if (string.IsNullOrEmpty(extension))
                {
                    // Asking for ".html" makes GetRuntimePart point the runtime's CSS and JS
                    // placeholders at /viewer/dashboard/webviewer.css and webviewer.js with ?v=
                    // set to the runtime version; the branches below then serve those files. The
                    // token cookie is set on the HTML response only.
                    var response = new HttpResponseMessage(HttpStatusCode.OK)
                                   {
                                       Content =
                                           new StringContent(GetRuntimePart(".html"), Encoding.UTF8,
                                                             "text/html")
                                   };

                    // JIT workaround
                    {
                        SetTokenCookie(token);
                    }

                    return response;
                }
                if (extension == ".js")
                {
                    var response = new HttpResponseMessage(HttpStatusCode.OK)
                                   {
                                       Content =
                                           new StringContent(GetRuntimePart(extension), Encoding.UTF8,
                                                             "text/javascript")
                                   };
                    // max-age 31536000 is 365 days. The long lifetime holds up because each
                    // runtime version gets its own ?v= URL in the HTML. The Expires value is built
                    // by hand in the invariant culture with a literal " GMT" suffix.
                    response.Headers.Add("Cache-Control", "public,max-age=31536000");
                    response.Content.Headers.Add("Expires", DateTime.UtcNow.AddYears(1).ToString(@"ddd, d MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " GMT");
                    return response;
                }
                if (extension == ".css")
                {
                    var response = new HttpResponseMessage(HttpStatusCode.OK)
                                   {
                                       Content =
                                           new StringContent(GetRuntimePart(extension), Encoding.UTF8, "text/css")
                                   };
                    response.Headers.Add("Cache-Control", "public,max-age=31536000");
                    response.Content.Headers.Add("Expires", DateTime.UtcNow.AddYears(1).ToString(@"ddd, d MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " GMT");
                    return response;
                }
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }

        [AllowAnonymous, HttpGet]
        public HttpResponseMessage PublicDashboard()
        {
            string userid = null; //the user id is not relevant here

            // Guest-only token. When none can be issued, the empty token makes Dashboard redirect
            // to login.
            var token = GetToken(false, false, false, true, ref userid);

            return Dashboard(token);
        }

        [Authorize, HttpGet]
        public HttpResponseMessage UserDashboard()
        {
            string userid = null; //the user id is not relevant here

            // Windows-only token. An empty result is passed on and ends in the login redirect.
            var token = GetToken(false, false, true, false, ref userid);

            return Dashboard(token);
        }

        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Dashboards()
        {
            string userid = null;

            // Default chain, followed by the same redirect logic as KPIs.
            var token = GetToken(ref userid);

            return Dashboards(token);
        }

        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Dashboards(string token)
        {
            // Same as KPIs(token) but with active=dashboards: the token is stored unchecked and
            // the query string is appended to the redirect.
            if (!string.IsNullOrEmpty(token))
            {
                var response = new HttpResponseMessage(HttpStatusCode.Found); // 302
                SetTokenCookie(token);
                response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/home?active=dashboards");
                return response;
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.Found) // 302
                           {Headers = {Location = new Uri("/viewer/login", UriKind.Relative)}};
            }
        }


        [AllowAnonymous, HttpGet]
        public HttpResponseMessage PublicDashboards()
        {
            string userid = null; //the user id is not relevant here

            // 204 when no guest token can be issued.
            var token = GetToken(false, false, false, true, ref userid);

            if (!string.IsNullOrEmpty(token))
            {
                return Dashboards(token);
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }

        [Authorize, HttpGet]
        public HttpResponseMessage UserDashboards()
        {
            string userid = null; //the user id is not relevant here

            // Unlike UserKPIs, an empty Windows token answers 204 here rather than 401.
            var token = GetToken(false, false, true, false, ref userid);

            if (!string.IsNullOrEmpty(token))
            {
                return Dashboards(token);
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }

        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Home()
        {
            // Passing null makes Home run the default token chain.
            return Home(null);
        }

        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Home(string token)
        {
            // When a token is passed in, the user id is first looked for in the shared "token"
            // cache that GetToken writes; on a miss, ResolveUserId runs below. Without a token the
            // default chain runs. A resolved user gets the List.html page from GenerateList, the
            // token in the cookie and a des-token header. Anything unresolved redirects to
            // /viewer/login. An exception while rendering, such as a user document that cannot be
            // loaded, answers 500 with the exception text.
            string userid = null;

            // JIT workaround
            if (!string.IsNullOrEmpty(token))
            {
                var tokenCacheKey = UrnId.CreateWithParts("token", token);
                var knownUserId = _cache.Get<String>(tokenCacheKey);

                if (knownUserId != null)
                {
                    userid = knownUserId;
                }
            }
            else
            {
                token = GetToken(ref userid);
            }

            if (!string.IsNullOrEmpty(token))
            {
                if (userid == null)
                {
                    userid = _tokens.ResolveUserId(token);
                }

                if (!string.IsNullOrEmpty(userid))
                {
                    try
                    {
                        SetTokenCookie(token); // added for debugging

                        var response = new HttpResponseMessage(HttpStatusCode.OK)
                                           {Content = new StringContent(GenerateList(userid, token), Encoding.UTF8, "text/html")};

                        response.Headers.Add("des-token", token); // added for debugging
                        return response;
                    }
                    catch (Exception ex)
                    {
                        return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                                   {Content = new StringContent(ex.ToString(), Encoding.UTF8, "text/plain")};
                    }
                }
            }

            return new HttpResponseMessage(HttpStatusCode.Found) // 302
                       {Headers = {Location = new Uri("/viewer/login", UriKind.Relative)}};
        }

        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Related()
        {
            return Related(null);
        }

        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Related(string token)
        {
            // Follows the same token steps as Home but renders RelatedContent.html through
            // GenerateRelatedContent.
            string userid = null;

            // JIT workaround
            if (!string.IsNullOrEmpty(token))
            {
                var tokenCacheKey = UrnId.CreateWithParts("token", token);
                var knownUserId = _cache.Get<String>(tokenCacheKey);

                if (knownUserId != null)
                {
                    userid = knownUserId;
                }
            }
            else
            {
                token = GetToken(ref userid);
            }

            //if the token is valid
            if (!string.IsNullOrEmpty(token))
            {
                //extra step, first, user's identity is resolved
                if (userid == null)
                {
                    userid = _tokens.ResolveUserId(token);
                }
                //then it checks if the user identity is available
                if (!string.IsNullOrEmpty(userid))
                {
                    //try getting the List.html in BrandingContent
                    try
                    {
                        SetTokenCookie(token); // added for debugging
                        var response = new HttpResponseMessage(HttpStatusCode.OK)
                        {
                            Content = new StringContent(GenerateRelatedContent(userid, token), Encoding.UTF8, "text/html")
                        };

                        response.Headers.Add("des-token", token); // added for debugging
                        return response;
                    }
                    catch (Exception ex)
                    {
                        return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                        { Content = new StringContent(ex.ToString(), Encoding.UTF8, "text/plain") };
                    }
                }
            }

            return new HttpResponseMessage(HttpStatusCode.Found) // 302
            { Headers = { Location = new Uri("/viewer/login", UriKind.Relative) } };
        }

        /// <summary>
        /// Concatenates stylesheets from Content/stylesheets into one text/css response. Every page
        /// gets normalize and the spinner sheet, and the page name adds one or two more. With
        /// buildDate null the cache-busting suffix is empty, so the paths carry no "?v=".
        /// Unreadable files contribute nothing, because ReadText returns "".
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Css(string page = "list")
        {
            const bool minified = true;

            var root = minified ? "min/" : "src/";
            const String buildDate = null;

            var bust = (String.IsNullOrEmpty(buildDate)) ? "" : ("?v=" + buildDate);

            var requestedSheets = new List<string>
                                      {
                                          "~/Content/stylesheets/normalize.min.css" + bust,
                                          "~/Content/stylesheets/" + root + "spinner.css" + bust,
                                      };
            // The page value is lower-cased, so "Login" and "LOGIN" both pick login.css, and
            // unknown names fall back to list.css. For "relatedcontent", relatedcontent.css is
            // appended after list.css, so its rules come later in the combined text and win at
            // equal specificity.
            switch (page.ToLower())
            {
                case "login":
                    requestedSheets.Add("~/Content/stylesheets/" + root + "login.css" + bust);
                    break;
                case "list":
                    requestedSheets.Add("~/Content/stylesheets/" + root + "list.css" + bust);
                    break;
                case "relatedcontent":
                    requestedSheets.Add("~/Content/stylesheets/" + root + "list.css" + bust);
                    requestedSheets.Add("~/Content/stylesheets/" + root + "relatedcontent.css" + bust);
                    break;
                default:
                    requestedSheets.Add("~/Content/stylesheets/" + root + "list.css" + bust);
                    break;
            }

            var styles = new StringBuilder();

            // Distinct drops repeated paths while keeping the first-seen order.
            foreach (var style in requestedSheets.Distinct())
            {
                styles.Append(ReadText(HttpContext.Current.Server.MapPath(style)));
            }

            return new HttpResponseMessage(HttpStatusCode.OK)
                               {
                                   Content = new StringContent(styles.ToString(), Encoding.UTF8, "text/css")
                               };
        }

        /// <summary>
        /// Builds one JavaScript bundle for a page from Content/scripts/v2/min plus shared and
        /// culture scripts. The page name becomes part of a file name: "list" yields
        /// "~/Content/scripts/v2/min/viewer.pages.list.js". For a request with a user, the
        /// Globalize culture file of every KPI group culture in that user's hubs is added. Each
        /// path is resolved and kept only when it lies inside the scripts folder, and files are
        /// read in list order with duplicates removed.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Scripts(string page = "list")
        {
            const string version = "v2";
            const bool minified = true;

            var root = version + "/" + (minified ? "min/" : "src/");

            const String buildDate = null;

            var bust = (String.IsNullOrEmpty(buildDate)) ? "" : ("?v=" + buildDate);

            var requestedScripts = new List<string>
                                       {
                                           "~/Content/scripts/" + root + "plugins.js" + bust,
                                           "~/Content/scripts/" + root + "viewer.js" + bust,
                                           "~/Content/scripts/" + root + "viewer.controls.spinner.js" + bust,
                                           "~/Content/scripts/" + root + "viewer.pages." + page.ToLower() + ".js" + bust
                                       };
            // The list and related-content pages share Globalize, the en-US culture and the tile,
            // group, formatter and microchart controls. Each page then adds its own control
            // script.
            if (page.ToLower() == "list" || page.ToLower() == "relatedcontent")
            {
                // for formatting numbers, dates, globalization
                requestedScripts.Add("~/Content/scripts/globalize.min.js");
                requestedScripts.Add("~/Content/scripts/cultures/min/globalize.culture.en-US.js");

                requestedScripts.Add("~/Content/scripts/" + root + "velrania.js" + bust);

                requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.texthelper.js" + bust);
                requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.formatter.js" + bust);

                requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.dashboardtile.js" + bust);
                requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.group.js" + bust);
                requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.kpitile.js" + bust);
                requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.microchart.js" + bust);
                
                if (page.ToLower() == "list")
                {
                    requestedScripts.Add("~/Content/scripts/" + root + "viewer.controls.list.js" + bust);
                }

                if (page.ToLower() == "relatedcontent")
                {
                    requestedScripts.Add("~/Content/scripts/" + root + "velrania.controls.activityitem.js" + bust);
                }
            }

            // Figure out which hubs are configured to use which languages
            string userid = null;
            // Default chain. Without a user id, only the fixed scripts are bundled.
            var token = GetToken(ref userid);

            //if the token is valid
            if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(userid))
            {
                // get all the languages configured
                var hubs = GetHubs(userid);
                // Yields one sequence of cultures per hub that has KPI groups. A culture "de-DE"
                // becomes "globalize.culture.de-de.js". Repeats across groups collapse in the
                // Distinct below.
                var cultures = hubs.Where(h => h.KpiGroups != null).Select(h => h.KpiGroups.Select(k => k.Culture));

                foreach (var languages in cultures)
                {
                    foreach (var culture in languages)
                    {
                        // include culture description files
                        requestedScripts.Add("~/Content/scripts/cultures/min/globalize.culture." + culture.ToLower() +
                                             ".js");
                    }
                }
            }

            var scripts = new StringBuilder();

            // The folder path gets a trailing separator so the prefix test cannot match a sibling
            // folder whose name merely starts with "scripts".
            var scriptsRoot = Path.GetFullPath(HttpContext.Current.Server.MapPath("~/Content/scripts/"));
            if (!scriptsRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                scriptsRoot += Path.DirectorySeparatorChar;
            }

            foreach (var script in requestedScripts.Distinct())
            {
                var scriptPath = Path.GetFullPath(HttpContext.Current.Server.MapPath(script));
                // A script whose full path lies outside the scripts folder, for example through
                // ".." segments in the page name, is left out of the bundle without failing the
                // request.
                if (scriptPath.StartsWith(scriptsRoot, StringComparison.OrdinalIgnoreCase))
                {
                    scripts.Append(ReadText(scriptPath));
                }
            }

            return new HttpResponseMessage(HttpStatusCode.OK)
                               {Content = new StringContent(scripts.ToString(), Encoding.UTF8, "application/javascript")};
        }

        /// <summary>
        /// Fills Shell.html's [SHELL_VIEW] with the requested view name, defaulting to "Login" when
        /// there is no "view" parameter. The name must be letters only; an empty value passes,
        /// since All is true on an empty string. Any other name answers 404. When there is more
        /// than one parameter, the rest are appended after '?': "?view=Home&amp;hub=Sales"
        /// serialises as "view=Home&amp;hub=Sales", loses "view=Home" and gives
        /// "Home?&amp;hub=Sales".
        /// </summary>
        [AllowAnonymous, HttpGet]
        public HttpResponseMessage Shell()
        {
            var httpContext = HttpContext.Current;

            var response = ReadText(httpContext.Server.MapPath("~/Content/Templates/Shell.html"));

            var shellView = (httpContext.Request.QueryString.AllKeys.Contains("view") ? httpContext.Request.QueryString["view"] : "Login");
            
            // Paranoid
            if (shellView != null && shellView.All(c => Char.IsLetter(c)))
            {
                if (httpContext.Request.QueryString.Count > 1)
                {
                    var leftover = httpContext.Request.QueryString.ToString().Replace("view=" + shellView, "");
                    shellView = shellView + "?" + leftover;
                }

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(response.Replace("[SHELL_VIEW]", shellView), Encoding.UTF8, "text/html")
                };
            }

            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Issues a guest token and writes it to the cookie even when it is empty. It then
        /// redirects to /viewer/home, or to the matching public action for subaction "dashboard",
        /// "dashboards" or "kpis" in any case. The current query string is carried into every
        /// target.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public HttpResponseMessage Public(string subaction)
        {
            string userid = null;
            var token = GetToken(false, false, false, true, ref userid); // get the public token
            SetTokenCookie(token);

            // go to the last known
            var response = new HttpResponseMessage(HttpStatusCode.Found); // 302
            response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/home");

            if (!String.IsNullOrEmpty(subaction))
            {
                switch (subaction.ToLowerInvariant())
                {
                    case "dashboard":
                        response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/publicdashboard");
                        break;
                    case "dashboards":
                        response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/publicdashboards");
                        break;
                    case "kpis":
                        response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/publickpis");
                        break;
                }
            }

            return response;
        }
        
        /// <summary>
        /// Same routing as Public, but with a Windows token and the user actions. Authorize
        /// requires the request to be authenticated already.
        /// </summary>
        [HttpGet, Authorize]
        public HttpResponseMessage User(string subaction)
        {
            string userid = null;
            var token = GetToken(false, false, true, false, ref userid); // get the user token
            SetTokenCookie(token);

            // go to the last known
            var response = new HttpResponseMessage(HttpStatusCode.Found); // 302
            response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/home");

            if (!String.IsNullOrEmpty(subaction))
            {
                switch (subaction.ToLowerInvariant())
                {
                    case "dashboard":
                        response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/userdashboard");
                        break;
                    case "dashboards":
                        response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/userdashboards");
                        break;
                    case "kpis":
                        response.Headers.Location = GetRedirectUriWithPreservedQueryString("/viewer/userkpis");
                        break;
                }
            }

            return response;
        }
        #endregion

        #region Private Util Methods

        /// <summary>
        /// Cookie holding the viewer auth token. SetTokenCookie writes it, GetToken reads it and
        /// Logout expires it.
        /// </summary>
        const String AUTH_TOKEN_COOKIE = "VELRANIA_AUTH_TOKEN";
        /// <summary>
        /// Marker cookie that GetToken's guest branch sets to "Yes". The GET Login treats its
        /// presence, together with a Referer, as a request for a public login.
        /// </summary>
        const String GUEST_USER_COOKIE = "VELRANIA_AUTH_PUBLIC";
        /// <summary>
        /// User name for which guest tokens are issued.
        /// </summary>
        const String GUEST_USER = "guest";

        // Smart gatherer
        private string GetToken(ref string userid)
        {
            // Default chain used by most actions: request credentials, then the auth cookie, then
            // the Windows identity, never the guest account.
            return GetToken(true, true, true, false, ref userid);
        }

        // Smart gatherer
        private string GetToken(bool bTryParams, bool bTryCookie, bool bTryWindows, bool bTryGuest, ref string userid)
        {
            // Tries each enabled source in a fixed order and returns the first token it can back
            // with a user id, setting userid to that id. "" means every enabled source failed.
            // Every success except a cache hit stores the token-to-user-id pair in the shared
            // cache for CacheTimeout seconds. Home, Related and later GetToken calls read that
            // entry to avoid resolving the token again.
            var cx = HttpContext.Current;

            // try the query string
            if (bTryParams)
            {
                // HttpRequest.Params merges the query string, form, cookies and server variables,
                // so "user" and "pass" may come from any of them. The provider can rewrite the
                // user name through the ref argument; the token is issued for the rewritten name,
                // and that name is also handed back as the user id. The Windows and guest branches
                // instead hand back what ResolveUserId reports. Failed authentication falls
                // through to the cookie.
                if (cx.Request.Params["user"] != null && cx.Request.Params["pass"] != null)
                {
                    var username = cx.Request.Params["user"];

                    var provider = AuthenticationUtil.ResolveProvider(_providers, _store, username);
                    if (provider.Value.Authenticate(ref username, cx.Request.Params["pass"].ToSecureString(), null, null))
                    {
                        userid = username;
                        var token = _tokens.Generate(username);

                        // JIT workaround
                        {
                            var cacheKey = UrnId.CreateWithParts("token", token);
                            _cache.Set(cacheKey, userid, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
                        }

                        return token;
                    }
                }
            }

            // try cookie
            if (bTryCookie)
            {
                // Cookies are scanned by index instead of looked up by name. When several cookies
                // share the auth name, each is tried in turn until one yields a user id.
                for (int i = 0; i < cx.Request.Cookies.Count; i++)
                {
                    if (cx.Request.Cookies[i].Name == AUTH_TOKEN_COOKIE)
                    {
                        var token = cx.Request.Cookies[i].Value;

                        // JIT workaround
                        var tokenCacheKey = UrnId.CreateWithParts("token", token);
                        var knownUserId = _cache.Get<String>(tokenCacheKey);

                        if (knownUserId != null)
                        {
                            userid = knownUserId;
                            return token;
                        }

                        // try to resolve fresh otherwise
                        userid = _tokens.ResolveUserId(token);
                        // A token the service cannot resolve gives null, and the loop moves on to
                        // the next cookie and then to the Windows branch.
                        if (userid != null)
                        {
                            // JIT workaround
                            _cache.Set(tokenCacheKey, userid, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
                            return token;
                        }
                    }
                }
            }

            // try windows
            if (bTryWindows)
            {
                // Needs an authenticated request carrying the AUTH_USER server variable. The
                // account name from AUTH_USER and the SID string from the logon identity are
                // passed to the provider in place of a password.
                if (cx.Request.IsAuthenticated &&
                    cx.Request.ServerVariables.AllKeys.Contains("AUTH_USER")) // 'AUTH_USER' is not available on EveryOne
                {
                    var accountSid = cx.Request.LogonUserIdentity.User.Value;
                    var accountName = cx.Request.ServerVariables["AUTH_USER"];

                    var provider = AuthenticationUtil.ResolveProvider(_providers, _store, accountName);
                    if (provider.Value.Authenticate(ref accountName, null, accountSid, null))
                    {
                        var token = _tokens.Generate(accountName);
                        // The new token is resolved straight away so the returned user id has the
                        // token service's form. An empty resolution counts as failure.
                        var resolvedUserId = _tokens.ResolveUserId(token);

                        if (!string.IsNullOrEmpty(resolvedUserId))
                        {
                            userid = resolvedUserId;

                            // JIT workaround
                            var tokenCacheKey = UrnId.CreateWithParts("token", token);
                            _cache.Set(tokenCacheKey, userid, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
                            return token;
                        }
                    }
                }
            }

            // try+guest
            if (bTryGuest)
            {
                // A guest token is issued fresh on each call. The marker cookie is written only
                // once that token resolves to a user id.
                var token = _tokens.Generate(GUEST_USER);
                if (!string.IsNullOrEmpty(token))
                {
                    var resolvedUserId = _tokens.ResolveUserId(token);
                    if (!string.IsNullOrEmpty(resolvedUserId))
                    {
                        cx.Response.SetCookie(new HttpCookie(GUEST_USER_COOKIE) { Value = "Yes" });

                        userid = resolvedUserId;

                        // JIT workaround
                        var tokenCacheKey = UrnId.CreateWithParts("token", token);
                        _cache.Set(tokenCacheKey, userid, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
                        return token;
                    }
                }
            }

            // no luck
            return string.Empty;
        }

        /// <summary>
        /// Writes the token as a session cookie, with no expiry, under the auth cookie name. Any
        /// exception from setting it is swallowed, so the caller's response goes out without the
        /// cookie.
        /// </summary>
        private void SetTokenCookie(string token)
        {
            try
            {
                HttpContext.Current.Response.SetCookie(new HttpCookie(AUTH_TOKEN_COOKIE) { Value = token });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends the current query string to a relative URL, joining with '&amp;' when the URL
        /// already has a query. "/viewer/home?active=kpis" with "?hub=A" becomes
        /// "/viewer/home?active=kpis&amp;hub=A", and "/viewer/home" becomes "/viewer/home?hub=A".
        /// Replace strips every '?' in the query, not only the leading one. The result is always a
        /// relative Uri.
        /// </summary>
        private Uri GetRedirectUriWithPreservedQueryString(string url)
        {
            var queryString = HttpContext.Current.Request.Url.Query;

            if (!String.IsNullOrEmpty(queryString))
            {
                if (url.Contains("?"))
                {
                    url = url + "&" + queryString.Replace("?", "");
                }
                else
                {
                    url = url + queryString;
                }
            }

            return new Uri(url, UriKind.Relative);
        }

        private string GetRuntimePart(string extension)
        {
            // Returns the text of the active JS runtime's web part whose file name ends with the
            // extension, compared in lower case. Parts are kept without expiry in the ASP.NET
            // application cache, keyed by runtime version and extension, so activating a new
            // version starts a fresh set of entries. Only the first matching entry is read, and a
            // null stream caches "". If no entry matches, null is returned and nothing is cached,
            // so the lookup repeats on the next call.
            var version = _administration.GetActiveJsRuntimeVersion();

            var cacheKey = UrnId.CreateWithParts("jsruntime", version, extension);

            var part = (string)HttpContext.Current.Cache.Get(cacheKey);
            if (part == null)
            {
                var runtime = _administration.GetActiveJsRuntime();

                foreach (var _kvp in runtime.Web)
                {
                    if (_kvp.Value.ToLower().EndsWith(extension.ToLower()))
                    {
                        using (var _stream = _administration.GetJsRuntimePart(_kvp.Value))
                        {
                            if (_stream != null)
                            {
                                var reader = new StreamReader(_stream);

                                part = reader.ReadToEnd();

                                // Only the HTML part is rewritten. Its CSS and JS placeholders
                                // point back to /viewer/dashboard with ?v= set to the version;
                                // version "5" gives "/viewer/dashboard/webviewer.js?v=5".
                                if (extension.ToLower().EndsWith("html"))
                                {
                                    part = part.Replace("{{ WEB_RUNTIME_CSS }}", "/viewer/dashboard/webviewer.css?v=" + version);
                                    part = part.Replace("{{ WEB_RUNTIME_JS }}", "/viewer/dashboard/webviewer.js?v=" + version);
                                }   
                            }
                            else
                            {
                                part = "";
                            }

                            HttpContext.Current.Cache.Insert(cacheKey, part);
                            break;
                        }
                    }
                }
            }

            return part;
        }

        /// <summary>
        /// Serialises the user's KPI and dashboard tiles after applying the filters, all compared
        /// after ToLower. Hubs are matched by name and sorted by name. groupFilter applies to both
        /// KPI groups and dashboard groups, and nameFilter to both KPIs and dashboards. Within a
        /// hub, KPI groups come first and dashboard groups second, each ordered by Index, and a
        /// group left with no items is omitted. For example, hub=sales&amp;name=revenue returns
        /// only "Revenue" KPIs and dashboards inside hub "Sales".
        /// </summary>
        private string GenerateJsonData(string userid, string token, string hubFilter, string groupFilter, string nameFilter)
        {
            var hubs = GetHubs(userid);
            var jsonData = new JsonData();

            foreach (var hub in hubs.Where(h => string.IsNullOrEmpty(hubFilter) || h.Name.ToLower() == hubFilter.ToLower()).OrderBy(h => h.Name))
            {
                if (hub.KpiGroups != null)
                {
                    foreach (var kpigroup in hub.KpiGroups.Where(g => string.IsNullOrEmpty(groupFilter) || g.Name.ToLower() == groupFilter.ToLower()).OrderBy(g => g.Index))
                    {
                        if (kpigroup.Items != null)
                        {
                            var kpiGroup = new TileGroupDto();
                            kpiGroup.Hub = hub.Name;
                            kpiGroup.Name = kpigroup.Name;
                            kpiGroup.Type = "KPI";
                            kpiGroup.Culture = kpigroup.Culture;

                            foreach (var kpi in kpigroup.Items.Where(k => string.IsNullOrEmpty(nameFilter) || k.Name.ToLower() == nameFilter.ToLower()).OrderBy(k => k.Index))
                            {
                                var kpiTile = new KpiTileDto()
                                {
                                    Name = kpi.Name,
                                    Id = kpi.Id,
                                    Value = kpi.Value,
                                    ValueFormat = kpi.ValueFormat,
                                    Visualization = kpi.Visualization,
                                    Goal = kpi.Goal,
                                    Status = kpi.Status,
                                    Trend = kpi.Trend,
                                    TrendSet = kpi.TrendSet,
                                    RelatedLocation = "related?id=" + kpi.Id.ToLower()
                                };

                                kpiGroup.Items.Add(kpiTile);
                            }

                            if (kpiGroup.Items.Count > 0)
                            {
                                jsonData.KpiGroups.Add(kpiGroup);
                            }
                        }
                    }
                }

                if (hub.Groups != null)
                {
                    foreach (var dashboardgroup in hub.Groups.Where(g => string.IsNullOrEmpty(groupFilter) || g.Name.ToLower() == groupFilter.ToLower()).OrderBy(g => g.Index))
                    {
                        if (dashboardgroup.Dashboards != null)
                        {
                            var dbGroup = new TileGroupDto();
                            dbGroup.Hub = hub.Name;
                            dbGroup.Name = dashboardgroup.Name;
                            dbGroup.Type = "Dashboard";

                            foreach (var dashboard in dashboardgroup.Dashboards.Where(d => string.IsNullOrEmpty(nameFilter) || d.Name.ToLower() == nameFilter.ToLower()).OrderBy(d => d.Index))
                            {
                                var dashboardTile = new DashboardTileDto()
                                {
                                    Name = dashboard.Name,
                                    Id = dashboard.Id,
                                    Thumbnail = dashboard.ThumbnailUri + "lg&token=" + token,
                                    Style = dashboard.Accent ? "Silver" : dashboard.Style,
                                    TileColor = HtmlSafeColor(dashboard.TileColor),
                                    TitleColor = HtmlSafeColor(dashboard.TitleColor),
                                    Link = GetUrlForDashboard(dashboard)
                                };

                                dbGroup.Items.Add(dashboardTile);
                            }

                            if (dbGroup.Items.Count > 0)
                            {
                                jsonData.DashboardGroups.Add(dbGroup);
                            }
                        }
                    }
                }
            }
            return JsonConvert.SerializeObject(jsonData);
        }

        /// <summary>
        /// Fills List.html for the user with the token, the request host, the display name, four
        /// KPI status colours from theme.json, theme asset URLs and the optional bg colour. The
        /// user document is loaded from the document store by id; if it is missing, the Username
        /// access throws and Home turns that into a 500.
        /// </summary>
        private string GenerateList(string userid, string token)
        {
            var context = HttpContext.Current;
            var response = ReadText(context.Server.MapPath("~/Content/Templates/List.html"));

            var theme = GetThemeAssetUrlPrefix(userid, token);

            string userName = "";
            using (var session = _store.OpenSession())
            {
                userName = session.Load<Velrania.Server.Core.User>(userid).Username;
            }

            // Double quotes and Environment.NewLine sequences are removed from the name before it
            // goes into the template.
            userName = userName.Replace("\"", "").Replace(Environment.NewLine, "");

            return
                new StringBuilder(response)
                    .Replace("[SERVER_TOKEN]", token)
                    .Replace("[DASHBOARD_SERVER]", context.Request.Url.Host)
                    .Replace("[USER_NAME]", userName)
                    .Replace("[KPI_COLOR_GOOD]", GetThemeProperty(userid, "DeltaGood"))
                    .Replace("[KPI_COLOR_NEUTRAL]", GetThemeProperty(userid, "DeltaNeutral"))
                    .Replace("[KPI_COLOR_BAD]", GetThemeProperty(userid, "DeltaBad"))
                    .Replace("[KPI_COLOR_NONE]", GetThemeProperty(userid, "DeltaNone"))
                    .Replace("[BRAND_CSS_FILE]", theme + "Html-Style.css")
                    .Replace("[BACKGROUND_IMAGE]", theme + "Html-Background-1366x768.png")
                    .Replace("[LOGO_IMAGE]", theme + "Html-Logo-225x45.png")
                    .Replace("[LOGO_RETINA_IMAGE]", theme + "Html-Logo-225x45@2x.png")
                    .Replace("[SPINNER_IMAGE]", theme + "Html-Spinner-42x42.png")
                    .Replace("[CUSTOM_BACKGROUND_CSS]", GetCustomBackgroundCss())
                    .ToString();
        }

        /// <summary>
        /// Applies the same placeholder set as GenerateList to RelatedContent.html, inserting the
        /// user name as loaded.
        /// </summary>
        private string GenerateRelatedContent(string userid, string token)
        {
            var context = HttpContext.Current;

            var theme = GetThemeAssetUrlPrefix(userid, token);

            string userName = "";
            using (var session = _store.OpenSession())
            {
                userName = session.Load<Velrania.Server.Core.User>(userid).Username;
            }

            var response = ReadText(context.Server.MapPath("~/Content/Templates/RelatedContent.html"));
            response = new StringBuilder(response)
                .Replace("[SERVER_TOKEN]", token)
                .Replace("[DASHBOARD_SERVER]", context.Request.Url.Host)
                .Replace("[USER_NAME]", userName)
                .Replace("[KPI_COLOR_GOOD]", GetThemeProperty(userid, "DeltaGood"))
                .Replace("[KPI_COLOR_NEUTRAL]", GetThemeProperty(userid, "DeltaNeutral"))
                .Replace("[KPI_COLOR_BAD]", GetThemeProperty(userid, "DeltaBad"))
                .Replace("[KPI_COLOR_NONE]", GetThemeProperty(userid, "DeltaNone"))
                .Replace("[BRAND_CSS_FILE]", theme + "Html-Style.css")
                .Replace("[BACKGROUND_IMAGE]", theme + "Html-Background-1366x768.png")
                .Replace("[LOGO_IMAGE]", theme + "Html-Logo-225x45.png")
                .Replace("[LOGO_RETINA_IMAGE]", theme + "Html-Logo-225x45@2x.png")
                .Replace("[SPINNER_IMAGE]", theme + "Html-Spinner-42x42.png")
                .Replace("[CUSTOM_BACKGROUND_CSS]", GetCustomBackgroundCss())
                .ToString();
            return response;
        }

        /// <summary>
        /// Builds the related-content JSON for one KPI. The KPI must appear in the caller's hub
        /// tree, which limits the result to KPIs the user can see. The first hub and group holding
        /// an exact id match are used, and the group's culture travels with the data. Related KPIs
        /// come from the KPI service's browse result and are turned into tiles. Related dashboards
        /// are kept only when the same dashboard id is found in the user's tree. When the KPI is
        /// not found, the serialised object keeps only its defaults.
        /// </summary>
        private string GenerateRelatedJsonData(string userid, string token, string kpiId)
        {
            Velrania.Shared.Models.Dto.v3.Hub hub = null;
            Velrania.Shared.Models.Dto.v3.KpiGroup group = null;
            Velrania.Shared.Models.Dto.v3.Kpi kpi = null;
            string cultureUsed = null;

            var hubs = GetHubs(userid); //get all hubs the user has access to

            //find the kpi by kpi id
            foreach (var h in hubs)
            {
                if (h.KpiGroups != null)
                {
                    foreach (var g in h.KpiGroups)
                    {
                        if (g.Items != null)
                        {
                            var k = g.Items.FirstOrDefault(x => x.Id == kpiId);

                            // found the kpi
                            if (k != null)
                            {
                                kpi = k;
                                group = g;
                                hub = h;
                                cultureUsed = g.Culture;
                                // This break leaves the group loop; the check after the loop
                                // leaves the hub loop, so later hubs are not searched.
                                break;
                            }
                        }
                    }
                    // found the kpi
                    if (kpi != null)
                    {
                        break;
                    }
                }
            }

            var jsonData = new RelatedContentJsonData();
            //if user has access to the kpi
            if (kpi != null)
            {
                //the array contains the related Ids of KPI and Dashboards pair
                var relatedkpiIdDashboardIds = (_kpis.Browse(userid, hub.Id, kpi.Id, false) as string[]);

                //populate the result in array type for related dashbaords
                var relatedDashboardResult = (_kpis.GetRelatedDashboards(userid, group.Id, kpi.Id, false) as Indexes.OrderedRelatedDashboardsByKpi.Result[]);

                //if result is not empty
                //get related kpis
                if (relatedkpiIdDashboardIds != null && relatedkpiIdDashboardIds.Length > 0)
                {
                    //split the pairs
                    var relatedKpiIds = relatedkpiIdDashboardIds.Select(x => x.Split(':')[0]);

                    // populate the result into KpiDto array
                    var relatedkpiResult = (_kpis.GetKpis(userid, relatedKpiIds.ToArray(), false) as Velrania.Server.Core.Dto.KpiDto[]);

                    //The result
                    var relatedkpis = _mapper.Map<Velrania.Server.Core.Dto.KpiDto[], Velrania.Shared.Models.Dto.v3.Kpi[]>(relatedkpiResult); // we need .v3.kpi
                    // The service DTOs are first mapped to the shared v3 Kpi type and then copied
                    // field by field into tiles. RelatedLocation is taken from that mapping; the
                    // main KPI below leaves it unset.
                    jsonData.RelatedKpis = relatedkpis.Select(x => new KpiTileDto()
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Goal = x.Goal,
                        RelatedLocation = x.RelatedLocation,
                        Status = x.Status,
                        Trend = x.Trend,
                        TrendSet = x.TrendSet,
                        Value = x.Value,
                        ValueFormat = x.ValueFormat,
                        Visualization = x.Visualization
                    }).ToList();
                }

                // return related dashboards
                if (relatedDashboardResult != null && relatedDashboardResult.Length > 0)
                {
                    // The list is created only when the service returns rows. With none,
                    // RelatedDashboards stays at the JSON class's default.
                    jsonData.RelatedDashboards = new List<DashboardTileDto>();

                    //populate the result into dashboardDto array
                    var relatedDashboards = _mapper.Map<Velrania.Server.Indexes.OrderedRelatedDashboardsByKpi.Result[], Velrania.Shared.Models.Dto.v3.KpiRelatedDashboard[]>(relatedDashboardResult);

                    foreach (var kpiRelatedDashboard in relatedDashboards)
                    {
                        Velrania.Shared.Models.Dto.v3.Dashboard retrievedDashboard = null;
                        // Each related dashboard is searched across every hub and group in the
                        // user's tree. Hidden dashboards are not in that tree, so they are dropped
                        // just like inaccessible ones.
                        foreach (var h in hubs)
                        {
                            if (h.Groups != null)
                            {
                                foreach (var g in h.Groups)
                                {
                                    if (g.Dashboards != null)
                                    {
                                        // Dashboard ids in the tree are the Guid strings that
                                        // GetHubs sets, matched exactly.
                                        retrievedDashboard = g.Dashboards.FirstOrDefault(d => d.Id == kpiRelatedDashboard.Guid);

                                        if (retrievedDashboard != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (retrievedDashboard != null)
                                {
                                    break;
                                }
                            }
                        }

                        if (retrievedDashboard != null) // means user has access to this dash
                        {
                            jsonData.RelatedDashboards.Add(new DashboardTileDto()
                            {
                                Name = retrievedDashboard.Name,
                                Id = retrievedDashboard.Id,
                                Thumbnail = retrievedDashboard.ThumbnailUri + "lg&token=" + token,
                                Style = retrievedDashboard.Accent ? "Silver" : retrievedDashboard.Style,
                                TileColor = HtmlSafeColor(retrievedDashboard.TileColor),
                                TitleColor = HtmlSafeColor(retrievedDashboard.TitleColor),
                                Link = GetUrlForDashboard(retrievedDashboard)
                            });
                        }
                    }
                }

                jsonData.Culture = cultureUsed;
                jsonData.MainKpi = new KpiTileDto()
                {
                    Id = kpi.Id,
                    Name = kpi.Name,
                    Goal = kpi.Goal,
                    Status = kpi.Status,
                    Trend = kpi.Trend,
                    TrendSet = kpi.TrendSet,
                    Value = kpi.Value,
                    ValueFormat = kpi.ValueFormat,
                    Visualization = kpi.Visualization
                };
            }

            return JsonConvert.SerializeObject(jsonData);
        }

        private List<Velrania.Shared.Models.Dto.v3.Hub> GetHubs(string execid)
        {
            // Converts the flat lists in the user's manifest into a tree: hubs holding KPI groups
            // with KPIs and dashboard groups with dashboards. The list is cached per user id for
            // CacheTimeout seconds. Hubs are sorted by name, and groups and items by Index. A hub
            // without KPIs keeps KpiGroups null and one without dashboard groups keeps Groups
            // null, so callers check both.
            List<Velrania.Shared.Models.Dto.v3.Hub> hubs = null;

            var cacheKey = UrnId.CreateWithParts("getmanifest", execid);
            hubs = _cache.Get<List<Velrania.Shared.Models.Dto.v3.Hub>>(cacheKey);

            if (hubs == null)
            {
                try
                {
                    var manifest = _manifests.GetManifestDto(execid, false);

                    var dtoHubs = manifest.Hubs;
                    var dtoGroups = manifest.DashboardGroups;
                    var dtoDashboards = manifest.Dashboards;
                    var dtoKpis = manifest.Kpis;

                    hubs = dtoHubs.OrderBy(x => x.Name).Select(hub =>
                    {
                        var myHub = new Velrania.Shared.Models.Dto.v3.Hub()
                                        {
                                            Id = hub.Id,
                                            Name = hub.Name
                                        };

                        //add KPI group and KPI
                        if (dtoKpis != null && dtoKpis.Any(x => x.HubId == hub.Id))
                        {
                            // KPIs are grouped on the combination of group id, name, index and
                            // culture. Two KPIs that share a group id but carry cultures "en-US"
                            // and "de-DE" therefore end up in two separate groups.
                            myHub.KpiGroups = dtoKpis.Where(x => x.HubId == hub.Id).GroupBy(x => new { Id = x.GroupId, Name = x.GroupName, Index = x.GroupIndex, Culture = x.Culture }).OrderBy(x => x.Key.Index).Select(x => new Velrania.Shared.Models.Dto.v3.KpiGroup()
                                                                {
                                                                    Name = x.Key.Name,
                                                                    Id = x.Key.Id,
                                                                    Index = x.Key.Index,
                                                                    Culture = x.Key.Culture,
                                                                    Items = x.OrderBy(k => k.Index).Select(k =>
                                                                                           {
                                                                                               var kpi = new Velrania.Shared.Models.Dto.v3.Kpi();
                                                                                               kpi.Id = k.Id;
                                                                                               kpi.Name = k.Name;
                                                                                               kpi.Index = k.Index;

                                                                                               // Id, Name and Index are copied directly; the value
                                                                                               // fields come from mapping the whole DTO to the
                                                                                               // shared Kpi type.
                                                                                               var shared = _mapper.Map<Velrania.Server.Core.Dto.KpiDto, Velrania.Shared.Models.Dto.v3.Kpi>(k);

                                                                                               kpi.Goal = shared.Goal;
                                                                                               kpi.Status = shared.Status;
                                                                                               kpi.Trend = shared.Trend;
                                                                                               kpi.TrendSet = shared.TrendSet;
                                                                                               kpi.Value = shared.Value;
                                                                                               kpi.ValueFormat = shared.ValueFormat;
                                                                                               kpi.Visualization = shared.Visualization;

                                                                                               return kpi;
                                                                                           }).ToArray()
                                                                }).ToArray();
                        }

                        //add Dashboard Group and Dashboard
                        if (dtoGroups != null && dtoGroups.Any(x => x.HubId == hub.Id))
                        {
                            myHub.Groups = dtoGroups.Where(x => x.HubId == hub.Id).OrderBy(x => x.Index).Select(group =>
                            {
                                var myGroup = new Velrania.Shared.Models.Dto.v3.Group()
                                                  {
                                                      Id = group.Id,
                                                      Name = group.Name
                                                  };

                                // The presence test runs before hidden dashboards are removed. A
                                // group whose dashboards are all hidden gets an empty array, while
                                // a group with none at all keeps null.
                                if (dtoDashboards != null &&
                                    dtoDashboards.Any(x => x.DashboardGroupId == group.Id))
                                {
                                    // Accent is a string: null means false, and bool.Parse accepts
                                    // "true" or "false" in any case. Any other text throws
                                    // FormatException and fails the whole build. A missing style
                                    // name becomes "Default". ThumbnailUri ends in "size=" so
                                    // callers can append a size.
                                    myGroup.Dashboards =
                                        dtoDashboards.Where(x => !x.Hidden).Where(
                                            x => x.DashboardGroupId == group.Id).OrderBy(x => x.Index).Select(
                                                dashboard => new Velrania.Shared.Models.Dto.v3.Dashboard()
                                                                 {
                                                                     Accent = dashboard.Accent != null && bool.Parse(dashboard.Accent),
                                                                     Id = dashboard.Guid,
                                                                     Index = dashboard.Index,
                                                                     Name = dashboard.Name,
                                                                     TileColor = dashboard.TileColor,
                                                                     TitleColor = dashboard.TitleColor,
                                                                     BackgroundColor = dashboard.BackgroundColor,
                                                                     HighlightColor = dashboard.HighlightColor,
                                                                     Style = (dashboard.StyleName == null) ? "Default" : dashboard.StyleName,
                                                                     ThumbnailUri = string.Format("/api3/dashboard/thumbnail?guid={0}&size=", dashboard.Guid),
                                                                     DefinitionVersion = dashboard.DefinitionVersion,
                                                                 }).ToArray();
                                }

                                return myGroup;
                            }).ToArray();
                        }

                        return myHub;
                    }).ToList();

                    //place a cache
                    _cache.Set(cacheKey, hubs, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
                }
                catch (Exception)
                {
                    // Rethrowing with 'throw' keeps the original stack trace. Nothing is cached
                    // when the build fails.
                    throw;
                }
            }

            return hubs;
        }

        /// <summary>
        /// Turns the request's "bg" value into an inline CSS fragment: "bg=1E90FF" gives
        /// "background-image:none;background-color:#1E90FF;". A value longer than eight characters
        /// or holding anything but letters and digits gives "", which simply removes the
        /// placeholder.
        /// </summary>
        private string GetCustomBackgroundCss()
        {
            var bgColor = HttpContext.Current.Request.QueryString["bg"];
            if (bgColor != null && bgColor.Length <= 8) // Paranoid about massive values
            {
                if (bgColor.All(c => Char.IsLetterOrDigit(c)))
                {
                    return
                        "background-image:none;background-color:#" + bgColor + ";";
                }
            }

            return "";
        }

        /// <summary>
        /// Builds the relative dashboard link, adding DateTime.Now.Ticks as v so every call yields
        /// a different URL. The "custom" style, in any case, appends bare colours when both are
        /// set, dropping the first two characters of eight-digit values: "#FF112233" becomes
        /// "112233". Other styles append "&amp;style=Name", plus "&amp;accent=true" when accented.
        /// A null dashboard gives "".
        /// </summary>
        private string GetUrlForDashboard(Velrania.Shared.Models.Dto.v3.Dashboard dashboard)
        {
            if (dashboard == null)
            {
                return "";
            }

            var url = string.Format("dashboard?dashboardguid={0}&v={1}", dashboard.Id, DateTime.Now.Ticks);

            if (String.Compare(dashboard.Style, "custom", true) == 0)
            {
                if (!String.IsNullOrEmpty(dashboard.BackgroundColor)
                    && !String.IsNullOrEmpty(dashboard.HighlightColor))
                {
                    var bg_bare = dashboard.BackgroundColor.Replace("#", "");
                    var fg_bare = dashboard.HighlightColor.Replace("#", "");
                    if (bg_bare.Length == 8)
                    {
                        bg_bare = bg_bare.Substring(2);
                    }
                    if (fg_bare.Length == 8)
                    {
                        fg_bare = fg_bare.Substring(2);
                    }

                    url += "&bg=" + bg_bare + "&fg=" + fg_bare;
                }
            }
            else
            {
                url = url + "&style=" + dashboard.Style +
                      ((dashboard.Accent) ? "&accent=true" : "");
            }

            return url;
        }

        /// <summary>
        /// Returns a stream factory for one item of an asset, or null when the user lacks access or
        /// the item is not a stream. Access results are cached per user and asset as "True"/"False"
        /// strings, while item bytes are cached per asset and key. The bytes are therefore shared
        /// between users, but the access check stays per user. Each call of the returned factory
        /// wraps the cached bytes in a new MemoryStream, so each caller disposes its own stream.
        /// </summary>
        private object GetAsset(string userid, string assetid, string key)
        {
            var assetCacheKey = UrnId.CreateWithParts("asset-access", userid, assetid);
            var assetItemCacheKey = UrnId.CreateWithParts("assetitem", assetid, key);

            var check = _cache.Get<string>(assetCacheKey);

            if (check == null)
            {
                check = _assets.CheckAccess(userid, assetid).ToString();
                _cache.Set(assetCacheKey, check, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
            }

            if (Boolean.Parse(check))
            {
                object res;
                var bytes = _cache.Get<Byte[]>(assetItemCacheKey);
                if (bytes == null)
                {
                    res = _assets.GetAssetItem(userid, assetid, key);
                    if (res is Func<Stream>)
                    {
                        // ToBytes reads the whole service stream into memory so the bytes can be
                        // cached.
                        bytes = (res as Func<Stream>)().ToBytes();
                        _cache.Set(assetItemCacheKey, bytes, TimeSpan.FromSeconds(ViewerApplication.CacheTimeout));
                    }
                    else
                    {
                        return null;
                    }
                }
                return (Func<Stream>)(() => new MemoryStream(bytes));
            }
            return null;
        }

        /// <summary>
        /// Opens a theme file for the user. When GetThemeId finds a theme, the file comes from that
        /// asset, with null returned if the item is missing or not accessible. Otherwise it comes
        /// from Content/Brand on disk through File.OpenRead, which throws when the file does not
        /// exist.
        /// </summary>
        private Stream GetThemeAssetStream(string userid, string key)
        {
            var themeId = GetThemeId(userid);

            if (themeId != null)
            {
                var res = GetAsset(userid, themeId, key);
                if (res is Func<Stream>)
                {
                    return (res as Func<Stream>)();
                }
                return null;
            }
            else
            {
                var context = HttpContext.Current;
                return ReadStream(context.Server.MapPath("~/Content/Brand/" + key));
            }
        }

        /// <summary>
        /// Prefix for pages without a user, which can only resolve to the server theme or the brand
        /// folder.
        /// </summary>
        private string GetThemeAssetUrlPrefix()
        {
            return GetThemeAssetUrlPrefix(null, null);
        }

        /// <summary>
        /// Returns the URL start to which callers append an asset file name. Without a user, it is
        /// the ServerThemeAsset action when the "user/1" theme has a ":Server" entry. With a user
        /// and a theme id, it is the asset API with the URL-encoded id and the token; id "themes/7"
        /// gives "/api2/asset/item?id=themes%2f7&amp;token=T&amp;key=". Otherwise it is the static
        /// Content/Brand folder.
        /// </summary>
        private string GetThemeAssetUrlPrefix(string userid, string token)
        {
            if (userid == null)
            {
                var serverTheme = GetServerTheme("user/1");
                if (serverTheme != null && serverTheme.ContainsKey(":Server") && serverTheme[":Server"] != null)
                {
                    return "/viewer/ServerThemeAsset?key=";
                }
            }
            else
            {
                var themeId = GetThemeId(userid);

                if (themeId != null)
                {
                    return "/api2/asset/item?id=" + HttpUtility.UrlEncode(themeId) + "&token=" + token + "&key=";
                }
            }

            return "/viewer/Content/Brand/";
        }

        /// <summary>
        /// Picks one theme asset id for the user. If the dictionary has exactly one key not
        /// starting with ':' and exactly one asset with a ContainerId, that asset wins. Otherwise
        /// the first asset without a ContainerId is used. If both fail, null sends callers to the
        /// brand folder.
        /// </summary>
        private string GetThemeId(string userid)
        {
            if (userid == null)
            {
                return null;
            }
            var serverTheme = GetServerTheme(userid);
            if (serverTheme != null)
            {
                var themesCount = serverTheme.Keys.Count(key => !key.StartsWith(":"));
                if (themesCount == 1)
                {
                    if (serverTheme.Values.Count(a => a != null && a.ContainerId != null) == 1)
                    {
                        return serverTheme.Values.First(a => a != null && a.ContainerId != null).Id;
                    }
                }
                if (serverTheme.Values.Any(a => a != null && a.ContainerId == null))
                {
                    return serverTheme.Values.First(a => a != null && a.ContainerId == null).Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Memo of the last parsed theme.json, when it was read and for which user. The fields live
        /// on the controller instance, so they carry over only between calls made through the same
        /// instance.
        /// </summary>
        private Dictionary<String, String> _themeProperties;
        private DateTime _themePropertiesTimeStamp = DateTime.MinValue;
        private String _themePropertiesUserId;

        /// <summary>
        /// Reloads theme.json when nothing is loaded yet, the last load is more than a minute old,
        /// or the user differs, and then looks up one key. An absent key returns null, and
        /// StringBuilder.Replace treats a null replacement as empty, so a theme without "DeltaBad"
        /// simply removes [KPI_COLOR_BAD] from the page.
        /// </summary>
        private string GetThemeProperty(string userid, string name)
        {
            if (_themeProperties == null
                || (DateTime.Now.Subtract(_themePropertiesTimeStamp) > TimeSpan.FromMinutes(1))
                || _themePropertiesUserId != userid)
            {
                using (var _stream = GetThemeAssetStream(userid, @"theme.json"))
                {
                    if (_stream != null)
                    {
                        using (var _reader = new StreamReader(_stream))
                        {
                            // theme.json must be a flat JSON object. Number values become strings,
                            // while a nested object or array makes deserialisation throw.
                            _themeProperties = JsonConvert.DeserializeObject<Dictionary<string, string>>(_reader.ReadToEnd());
                            _themePropertiesTimeStamp = DateTime.Now;
                            _themePropertiesUserId = userid;
                        }
                    }
                }
            }

            if (_themeProperties == null || !_themeProperties.ContainsKey(name))
            {
                return null;
            }

            return _themeProperties[name];
        }

        /// <summary>
        /// Drops the alpha pair from "#AARRGGBB" values so they become "#RRGGBB": "#80FF0000"
        /// becomes "#FF0000". Null becomes "", and every other string, such as "#FF0000" or "red",
        /// is returned unchanged.
        /// </summary>
        private string HtmlSafeColor(string colorString)
        {
            if (colorString == null)
            {
                return "";
            }

            if (colorString.Length == 9 && colorString[0] == '#') // convert transparency
            {
                return '#' + colorString.Substring(3);
            }

            return colorString;
        }

        /// <summary>
        /// Opens the file for reading; the caller owns the returned stream and disposes it.
        /// </summary>
        private Stream ReadStream(string fileName)
        {
            return File.OpenRead(fileName);
        }

        /// <summary>
        /// Reads a whole file as text, detecting the encoding from a byte order mark. Any error,
        /// such as a missing file or a denied read, is swallowed and yields "", so a missing
        /// template renders as an empty page instead of failing the request.
        /// </summary>
        private string ReadText(string fileName)
        {
            string tx = "";
            try
            {
                using(var re = new StreamReader(fileName, true)) // detectEncodingFromByteOrderMarks
                {
                    tx = re.ReadToEnd();
                    re.Close();
                }
            }
            catch
            {
            }
            return tx;
        }

        #endregion
    }
}
