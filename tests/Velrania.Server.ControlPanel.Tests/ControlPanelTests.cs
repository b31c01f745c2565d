using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Autofac;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Xunit;

namespace Velrania.Server.ControlPanel.Tests
{
    // The control panel's jobs as a browser does them: the forms' own fields, the anti-forgery
    // token of the page, the answers the pages and JSON actions give.
    [Collection("control panel")]
    public class ControlPanelTests
    {
        private readonly ControlPanelServer _server;

        public ControlPanelTests(ControlPanelServer server)
        {
            _server = server;
        }

        private Browser Admin()
        {
            var browser = new Browser();
            Assert.Contains("My hubs", browser.SignIn("admin", "secret").Text);
            return browser;
        }

        private T Service<T>()
        {
            return _server.Container.Resolve<T>();
        }

        private HubDto Hub(string id)
        {
            return Service<IHubService>().GetHubs("user/1").Single(x => x.Id == id);
        }

        private static string Link(string mail, string path)
        {
            var text = mail.Replace("=\r\n", "").Replace("=3D", "=");
            return HttpUtility.HtmlDecode(Regex.Match(text, "https?://[^\\s\"]*" + Regex.Escape(path) + "[^\\s\"]*").Value);
        }

        [Fact]
        public void P1SignInGateSignOutActivationAndPasswordReset()
        {
            var browser = new Browser();
            Assert.StartsWith("/Account/LogOn", browser.Get("/Hubs/Index").Url);
            Assert.Contains("The user name or password is incorrect.", browser.SignIn("admin", "wrong").Text);
            Assert.Contains("My hubs", browser.SignIn("admin", "secret").Text);
            Assert.Equal(200, browser.Get("/Hubs/Index").Status);
            browser.Get("/Account/LogOff");
            Assert.StartsWith("/Account/LogOn", browser.Get("/Hubs/Index").Url);

            // Reset from the mailed link; the link sets a password once.
            var user = _server.CreateUser("first-password");
            var admin = Admin();
            admin.Get("/ServerUsers/Index");
            var mails = _server.Mails().Length;
            Assert.Equal("\"\"", admin.Post("/ServerUsers/ResetPassword", "userId", user.Id).Text);
            var link = Link(_server.Mails().Skip(mails).Single(), "Account/ResetPassword");
            var reset = new Browser();
            reset.Get(link);
            Assert.Contains("New passwords do not match.", reset.Post(link, "ResetToken", Regex.Match(link, "token=([^&]*)").Groups[1].Value, "Email", user.Email, "ResetNewPassword", "second-password", "ResetConfirmNewPassword", "other").Text);
            var form = new[] { "ResetToken", HttpUtility.UrlDecode(Regex.Match(link, "token=([^&]*)").Groups[1].Value), "Email", user.Email, "ResetNewPassword", "second-password", "ResetConfirmNewPassword", "second-password" };
            Assert.Contains("Your password has been set.", reset.Post(link, form).Text);
            Assert.Contains("The user name or password is incorrect.", new Browser().SignIn(user.Username, "first-password").Text);
            Assert.Contains("My hubs", new Browser().SignIn(user.Username, "second-password").Text);
            reset.Get(link);
            Assert.Contains("The link is not valid.", reset.Post(link, form).Text);
        }
    }
}
