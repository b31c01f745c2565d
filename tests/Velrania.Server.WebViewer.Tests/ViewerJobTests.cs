/*
 * Exercises the web viewer's pages, redirects and static bundles over HTTP through the
 * ViewerServer collection fixture. A caller is signed in by sending its token in the
 * VELRANIA_AUTH_TOKEN cookie. Tokens are obtained from the login form, from the fixture's Login,
 * or from the cookies that redirect actions set. The container's token service resolves a token to
 * a user id, which shows whether the server issued or ended it. Auth modes change only inside
 * using blocks of the fixture's Settings, and store data added for a test is deleted in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Autofac;
using Newtonsoft.Json.Linq;
using Velrania.Server.Core.Interfaces;
using Xunit;

namespace Velrania.Server.WebViewer.Tests
{
    // The viewer's jobs over HTTP, as a browser calls them.
    [Collection("viewer")]
    public class ViewerJobTests
    {
        /// <summary>
        /// Shared by every test in the "viewer" collection; it holds the seeded user, hub,
        /// dashboard and KPI, the store and the container.
        /// </summary>
        private readonly ViewerServer _server;

        public ViewerJobTests(ViewerServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Builds the cookie header value that signs a request in with the given token.
        /// </summary>
        private string AuthCookie(string token)
        {
            return "VELRANIA_AUTH_TOKEN=" + token;
        }

        [Fact]
        public void LoginFormChecksPasswordAndAntiForgeryTokenAndLogoutEndsTheToken()
        {
            var page = _server.Send(HttpMethod.Get, "login");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            var html = page.Content.ReadAsStringAsync().Result;
            // Pulls the value of the hidden anti-forgery field out of the page; an empty match
            // fails the NotEmpty check below.
            var formtoken = Regex.Match(html, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
            Assert.True(page.Headers.Contains("Set-Cookie"), html);
            // Keeps only the name=value part of each Set-Cookie; for
            // "__RequestVerificationToken=abc; path=/" that is "__RequestVerificationToken=abc".
            // Single asserts there is exactly one.
            var cookie = page.Headers.GetValues("Set-Cookie").Select(x => x.Split(';')[0]).Single(x => x.StartsWith("__RequestVerificationToken"));
            Assert.NotEmpty(formtoken);
            Assert.Contains("class=\"guest\"", html);
            // Every login post carries the anti-forgery cookie plus a form token, so each case
            // varies only the password or the form token.
            Func<string, string, HttpResponseMessage> post = (password, verification) => _server.Send(HttpMethod.Post, "login", cookie,
                new Dictionary<string, string> { { "user", _server.UserName }, { "password", password }, { "__RequestVerificationToken", verification } });

            // A wrong password, and then a missing one, are both refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, post("wrong", formtoken).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, _server.Send(HttpMethod.Post, "login", cookie, new Dictionary<string, string> { { "user", _server.UserName }, { "__RequestVerificationToken", formtoken } }).StatusCode);
            // A correct password with a form token that does not match the cookie is only required
            // not to succeed.
            Assert.NotEqual(HttpStatusCode.OK, post(ViewerServer.Password, "forged").StatusCode);
            var login = post(ViewerServer.Password, formtoken);
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            // The login answer's body is the token itself, and the same value is set as the auth
            // cookie.
            var token = login.Content.ReadAsStringAsync().Result;
            Assert.Equal(token, ViewerServer.Cookie(login, "VELRANIA_AUTH_TOKEN"));
            var tokens = _server.Container.Resolve<IAuthenticationTokenService>();
            Assert.NotNull(tokens.ResolveUserId(token));

            // With the public cookie set, the login page signs in a guest, sends it back to the
            // Referer and issues a token that resolves to a "user/" id.
            var guest = _server.Send(HttpMethod.Get, "login", "VELRANIA_AUTH_PUBLIC=Yes", headers: new Dictionary<string, string> { { "Referer", _server.Viewer + "home" } });
            Assert.Equal(HttpStatusCode.Found, guest.StatusCode);
            Assert.Equal(_server.Viewer + "home", guest.Headers.Location.ToString());
            Assert.Equal("user/", tokens.ResolveUserId(ViewerServer.Cookie(guest, "VELRANIA_AUTH_TOKEN")).Substring(0, 5));

            // Logout redirects to the login page, clears the cookie to an empty value and ends the
            // token, so it no longer resolves.
            var logout = _server.Send(HttpMethod.Get, "logout", AuthCookie(token));
            Assert.Equal(HttpStatusCode.Found, logout.StatusCode);
            Assert.Equal("/viewer/login", logout.Headers.Location.ToString());
            Assert.Equal("", ViewerServer.Cookie(logout, "VELRANIA_AUTH_TOKEN"));
            Assert.Null(tokens.ResolveUserId(token));
        }

        [Fact]
        public void ExternalSignInTakesTheConfiguredHeaderAndAdfsRedirectsToTheServiceThatNeverSignsIn()
        {
            using (_server.Settings(new Dictionary<string, string> { { "authtype", "external" }, { "external_auth_type", "header" }, { "external_auth_key", "X-Remote-User" } }))
            {
                // In header mode, the user named in the configured header is signed in without a
                // password and sent home with a token cookie.
                var signedin = _server.Send(HttpMethod.Get, "login", headers: new Dictionary<string, string> { { "X-Remote-User", _server.UserName } });
                Assert.Equal(HttpStatusCode.Found, signedin.StatusCode);
                Assert.Equal("/viewer/home", signedin.Headers.Location.ToString());
                Assert.NotNull(_server.Container.Resolve<IAuthenticationTokenService>().ResolveUserId(ViewerServer.Cookie(signedin, "VELRANIA_AUTH_TOKEN")));
                // A name with no stored user is refused, with the body shown if the status
                // differs.
                var nobody = _server.Send(HttpMethod.Get, "login", headers: new Dictionary<string, string> { { "X-Remote-User", "nobody" } });
                Assert.True(HttpStatusCode.Forbidden == nobody.StatusCode, nobody.Content.ReadAsStringAsync().Result);
            }
            using (_server.Settings(new Dictionary<string, string> { { "authtype", "adfs" }, { "adfs_sts_endpoint", "https://sts.example.org" }, { "adfs_audience_uri", "urn:velrania" } }))
            {
                // In ADFS mode, login redirects to the STS with wa=wsignin1.0, the audience as
                // wtrealm and the viewer's adfslogin as wreply.
                var redirect = _server.Send(HttpMethod.Get, "login");
                Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
                Assert.Equal("https://sts.example.org/adfs/ls?wa=wsignin1.0&wtrealm=urn:velrania&wreply=http://127.0.0.1:9012/viewer/adfslogin", redirect.Headers.Location.OriginalString);
                // Posting a response that holds no token to adfslogin is refused with 403.
                var response = _server.Send(HttpMethod.Post, "adfslogin", form: new Dictionary<string, string> { { "wa", "wsignin1.0" }, { "wresult", "<trust:RequestSecurityTokenResponseCollection/>" } });
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            }
        }

        [Fact]
        public void RedirectActionsSetTheAuthCookieAndGoWhereTheCodeSends()
        {
            // The password is escaped because it is sent in the query string.
            var query = "user=" + _server.UserName + "&pass=" + Uri.EscapeDataString(ViewerServer.Password);
            var kpis = _server.Send(HttpMethod.Get, "kpis?" + query);
            Assert.Equal(HttpStatusCode.Found, kpis.StatusCode);
            // The redirect to home keeps the original query after active=kpis.
            Assert.Equal("/viewer/home?active=kpis&" + query, kpis.Headers.Location.ToString());
            var token = ViewerServer.Cookie(kpis, "VELRANIA_AUTH_TOKEN");
            Assert.NotEmpty(token);

            // Index sends a signed-in caller home and an anonymous one to login.
            Assert.Equal("/viewer/home", _server.Send(HttpMethod.Get, "index", AuthCookie(token)).Headers.Location.ToString());
            Assert.Equal("/viewer/login", _server.Send(HttpMethod.Get, "index").Headers.Location.ToString());
            var dashboards = _server.Send(HttpMethod.Get, "dashboards", AuthCookie(token));
            Assert.Equal("/viewer/home?active=dashboards", dashboards.Headers.Location.ToString());
            // The dashboards redirect sets the auth cookie again with the same token.
            Assert.Equal(token, ViewerServer.Cookie(dashboards, "VELRANIA_AUTH_TOKEN"));
            Assert.Equal("/viewer/login", _server.Send(HttpMethod.Get, "kpi").Headers.Location.ToString());

            // A public route issues a fresh token and marks the session public with the value
            // "Yes".
            var pub = _server.Send(HttpMethod.Get, "public/kpis");
            Assert.Equal("/viewer/publickpis", pub.Headers.Location.ToString());
            Assert.NotEmpty(ViewerServer.Cookie(pub, "VELRANIA_AUTH_TOKEN"));
            Assert.Equal("Yes", ViewerServer.Cookie(pub, "VELRANIA_AUTH_PUBLIC"));
            // These public routes are sent on to home even without cookies; the public dashboard
            // keeps its query string.
            Assert.Equal("/viewer/home?active=kpis", _server.Send(HttpMethod.Get, "publickpis").Headers.Location.ToString());
            Assert.Equal("/viewer/home?active=dashboards", _server.Send(HttpMethod.Get, "publicdashboards").Headers.Location.ToString());
            Assert.Equal("/viewer/publicdashboard?x=1", _server.Send(HttpMethod.Get, "public/dashboard?x=1").Headers.Location.ToString());

            // Windows sign-in, which the [Authorize] actions need, is not offered here.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Send(HttpMethod.Get, "user/kpis").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Send(HttpMethod.Get, "userdashboards").StatusCode);
        }

        [Fact]
        public void PagesAreFilledWithTheUsersNameTheThemesColoursAndTheBrand()
        {
            // Signs in through the fixture to get a token for the page requests.
            var token = _server.Login();
            var home = _server.Send(HttpMethod.Get, "home?active=kpis", AuthCookie(token));
            Assert.Equal(HttpStatusCode.OK, home.StatusCode);
            var html = home.Content.ReadAsStringAsync().Result;
            Assert.Contains(_server.UserName, html);
            // The token is written into the page for its scripts to use.
            Assert.Contains("data-token=\"" + token + "\"", html);
            // The theme's status colours are written into the page as CSS rules.
            Assert.Contains(".status-good { background-color: #3C9D44; }", html);
            Assert.Contains("href=\"/viewer/Content/Brand/Html-Style.css\"", html);
            // Apart from the literal "[data-show]", no "[" may remain anywhere in the rendered
            // page.
            Assert.DoesNotContain("[", html.Replace("[data-show]", ""));
            Assert.Equal(HttpStatusCode.OK, _server.Send(HttpMethod.Get, "Content/Brand/Html-Style.css").StatusCode);

            var related = _server.Send(HttpMethod.Get, "related?id=" + _server.KpiId, AuthCookie(token)).Content.ReadAsStringAsync().Result;
            Assert.Contains(_server.UserName, related);
            Assert.Contains("#D2343C", related);
            Assert.Contains("/viewer/scripts?page=relatedcontent", related);
            // Home without a cookie redirects to login.
            Assert.Equal("/viewer/login", _server.Send(HttpMethod.Get, "home").Headers.Location.ToString());

            // The shell is served without a cookie and builds its frame source from the view name
            // plus the remaining query; a view name containing "../" answers 404.
            var shell = _server.Send(HttpMethod.Get, "shell?view=dashboard&dashboardguid=" + _server.DashboardGuid).Content.ReadAsStringAsync().Result;
            Assert.Contains("src=\"/viewer/dashboard?&dashboardguid=" + _server.DashboardGuid + "\"", shell);
            Assert.Equal(HttpStatusCode.NotFound, _server.Send(HttpMethod.Get, "shell?view=../x").StatusCode);
        }

        [Fact]
        public void JsonDataListsTheHubsTilesAndRelatedJsonDataTheKpisDashboards()
        {
            var token = _server.Login();
            // jsondata takes the token in the query instead of a cookie; the hub name is escaped
            // because it is sent in the query string.
            var data = JObject.Parse(_server.Send(HttpMethod.Get, "jsondata?token=" + token + "&hub=" + Uri.EscapeDataString(_server.Hub)).Content.ReadAsStringAsync().Result);
            var dashboards = (JArray)data["DashboardGroups"];
            Assert.True(dashboards.Count == 1, data.ToString());
            Assert.Equal("Finance", (string)dashboards.Single()["Name"]);
            Assert.Equal("Quarter", (string)dashboards.Single()["Items"].Single()["Name"]);
            Assert.StartsWith("dashboard?dashboardguid=" + _server.DashboardGuid, (string)dashboards.Single()["Items"].Single()["Link"]);
            var kpi = data["KpiGroups"].Single()["Items"].Single();
            Assert.Equal("Revenue", (string)kpi["Name"]);
            // The related link uses the KPI id in lower case.
            Assert.Equal("related?id=" + _server.KpiId.ToLower(), (string)kpi["RelatedLocation"]);
            // A token that does not resolve is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, _server.Send(HttpMethod.Get, "jsondata?token=nosuchtoken").StatusCode);

            var related = JObject.Parse(_server.Send(HttpMethod.Get, "relatedjsondata?id=" + _server.KpiId, AuthCookie(token)).Content.ReadAsStringAsync().Result);
            Assert.Equal("Revenue", (string)related["MainKpi"]["Name"]);
            Assert.Equal("Quarter", (string)related["RelatedDashboards"].Single()["Name"]);
            // The culture is reported along with the related data, and it must be en-US.
            Assert.Equal("en-US", (string)related["Culture"]);
        }

        [Fact]
        public void DashboardServesTheRuntimesPartsAndNameRedirects()
        {
            var token = _server.Login();
            var page = _server.Send(HttpMethod.Get, "dashboard?dashboardguid=" + _server.DashboardGuid, AuthCookie(token));
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            var html = page.Content.ReadAsStringAsync().Result;
            // The active runtime version is appended as v= to the viewer's css and js links.
            var version = _server.Container.Resolve<IAdministrationService>().GetActiveJsRuntimeVersion();
            Assert.Contains("href=\"/viewer/dashboard/webviewer.css?v=" + version + "\"", html);
            Assert.Contains("src=\"/viewer/dashboard/webviewer.js?v=" + version + "\"", html);
            var script = _server.Send(HttpMethod.Get, "dashboard/webviewer.js?v=" + version, AuthCookie(token));
            Assert.Equal("text/javascript", script.Content.Headers.ContentType.MediaType);
            Assert.NotEmpty(script.Content.ReadAsStringAsync().Result);
            Assert.Equal("text/css", _server.Send(HttpMethod.Get, "dashboard/webviewer.css", AuthCookie(token)).Content.Headers.ContentType.MediaType);

            // A dashboard can be found by hub, group and name, matched here in lower case. The
            // answer redirects to its guid URL with a v= parameter.
            var byname = _server.Send(HttpMethod.Get, "dashboard?hub=" + Uri.EscapeDataString(_server.Hub) + "&group=finance&name=quarter", AuthCookie(token));
            Assert.Equal(HttpStatusCode.Found, byname.StatusCode);
            Assert.StartsWith(_server.Viewer + "dashboard?dashboardguid=" + _server.DashboardGuid + "&v=", byname.Headers.Location.ToString());
            // A name that matches no dashboard answers 404; without a cookie the caller is sent to
            // login.
            Assert.Equal(HttpStatusCode.NotFound, _server.Send(HttpMethod.Get, "dashboard?name=nosuch", AuthCookie(token)).StatusCode);
            Assert.Equal("/viewer/login", _server.Send(HttpMethod.Get, "dashboard?dashboardguid=" + _server.DashboardGuid).Headers.Location.ToString());
        }

        [Fact]
        public void CssAndScriptsConcatenateThePagesFilesAndServerThemeAssetServesTheThemesFiles()
        {
            // Each page's CSS bundle joins only that page's sheets: the login bundle lacks
            // #mainkpi, which the relatedcontent bundle has.
            var css = _server.Send(HttpMethod.Get, "css?page=login");
            Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
            var sheets = css.Content.ReadAsStringAsync().Result;
            Assert.Contains("normalize.css", sheets);
            Assert.Contains(".spinner", sheets);
            Assert.Contains("body.login", sheets);
            Assert.DoesNotContain("#mainkpi", sheets);
            Assert.Contains("#mainkpi", _server.Send(HttpMethod.Get, "css?page=relatedcontent").Content.ReadAsStringAsync().Result);

            // The script bundle needs a signed-in caller and holds the list page's code but not
            // the login page's.
            var scripts = _server.Send(HttpMethod.Get, "scripts?page=list", AuthCookie(_server.Login())).Content.ReadAsStringAsync().Result;
            Assert.Contains("Globalize", scripts);
            Assert.Contains("viewer.pages.list = function", scripts);
            Assert.Contains("viewer.controls.list = function", scripts);
            Assert.DoesNotContain("viewer.pages.login = function", scripts);

            // Before any theme exists, the asset answers 404.
            Assert.Equal(HttpStatusCode.NotFound, _server.Send(HttpMethod.Get, "serverthemeasset?key=logo.png").StatusCode);
            var assets = _server.Container.Resolve<IAssetService>();
            // The theme is created through the asset service, and its file is stored as an
            // attachment keyed by the theme id plus ":logo.png".
            var theme = (Velrania.Server.Core.Dto.AssetDto)assets.Create("user/1", new Velrania.Server.Core.Dto.AssetDto { Name = "Corporate", AssetType = "theme" });
            var png = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
            _server.Store.DatabaseCommands.PutAttachment(theme.Id + ":logo.png", null, new System.IO.MemoryStream(png), new Raven.Json.Linq.RavenJObject());
            // Indexing must catch up before the theme can be found.
            _server.WaitForIndexes();
            try
            {
                var asset = _server.Send(HttpMethod.Get, "serverthemeasset?key=logo.png");
                Assert.Equal("image/png", asset.Content.Headers.ContentType.MediaType);
                Assert.Equal(png, asset.Content.ReadAsByteArrayAsync().Result);
                // Keys containing "../" and keys with no stored file both answer 404.
                Assert.Equal(HttpStatusCode.NotFound, _server.Send(HttpMethod.Get, "serverthemeasset?key=../x").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, _server.Send(HttpMethod.Get, "serverthemeasset?key=banner.png").StatusCode);
            }
            finally
            {
                // Deleting the theme document even on failure keeps later tests, which expect no
                // theme, unaffected.
                _server.Store.DatabaseCommands.Delete(theme.Id, null);
                _server.WaitForIndexes();
            }
        }
    }
}
