/*
 * Starts a loopback mail listener on a background thread, then hosts the control panel through
 * HostedApp, setting the single network element's port to that listener. It then creates an owner
 * and a member through the service container and polls the log-on page until the app answers.
 * Browser drives the app like a user: it keeps cookies and carries the last anti-forgery token it
 * saw into the next form post or upload. Mails lets tests read every message the listener has
 * received, and xunit shares one instance across the "control panel" collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Autofac;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Service.Tests;
using Xunit;

namespace Velrania.Server.ControlPanel.Tests
{
    // The core server over HTTP, and the control panel under xsp4 (the stand-in, see the README)
    // from a copy of its folder whose Web.config points at it and mails into a pickup folder.
    public class ControlPanelServer : CoreServer, IDisposable
    {
        /// <summary>
        /// No trailing slash: Browser joins it with paths that start with "/". The port must match
        /// the 9013 passed to HostedApp.
        /// </summary>
        public const string Url = "http://127.0.0.1:9013";
        public const int SmtpPort = 9131;
        private readonly List<string> _mails = new List<string>();
        /// <summary>
        /// Started before the app is hosted, so mail sent during start-up has a listener.
        /// </summary>
        private readonly System.Net.Sockets.TcpListener _smtp = new System.Net.Sockets.TcpListener(IPAddress.Loopback, SmtpPort);
        private readonly HostedApp _app;

        public ControlPanelServer() : base(true)
        {
            _smtp.Start();
            new Thread(Receive) { IsBackground = true }.Start();
            // The lambda rewrites the Web.config copy; Single throws unless there is exactly one
            // network element.
            _app = new HostedApp(this, "Velrania.Server.ControlPanel", new[] { "Views", "Images" }, 9013, "/", new Dictionary<string, string>(),
                config => config.Descendants("network").Single().SetAttributeValue("port", SmtpPort));
            // The owner's password is a random GUID string; only the member's password,
            // MemberPassword, is known to the tests.
            Owner = CreateUser(Guid.NewGuid().ToString());
            Member = CreateUser(MemberPassword);
            // Send returns a Page with Status 0 when no response comes back, so this waits up to
            // about 120 seconds for the first real answer.
            for (var i = 0; i < 120 && new Browser().Get("/Account/LogOn").Status == 0; i++)
                Thread.Sleep(1000);
        }

        // The store is unlicensed, which allows five users: the administrator, the owner of the
        // tests' hubs (the administrator may own none), a member, and those the tests create and
        // register.
        public UserDto Owner, Member;
        public const string MemberPassword = "member-password";

        // A hub the administrator owns, with room for members.
        public string CreateHub(int memberlimit)
        {
            // The caller is "user/1" and the owner is Owner.Id; memberlimit is passed for both
            // limit arguments.
            var hub = ((HubDto)Container.Resolve<IHubService>().Create("user/1", Owner.Id, new HubDto { Name = "Hub " + Guid.NewGuid() }, memberlimit, memberlimit)).Id;
            // Waits for the indexes so that later queries see the new hub.
            WaitForIndexes();
            return hub;
        }

        // A user with a password, as the services create one.
        public UserDto CreateUser(string password)
        {
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var user = (UserDto)Container.Resolve<IUserService>().Create("user/1", new UserDto { Username = name, Email = name + "@example.org", Name = "User " + name }, true);
            Container.Resolve<IUserService>().SetPassword("user/1", user.Id, password.ToSecureStringForTests());
            WaitForIndexes();
            return user;
        }

        // The mails the app has sent, oldest first.
        public string[] Mails()
        {
            // Copies the list under the lock, so the caller gets a snapshot while Receive keeps
            // adding.
            lock (_mails)
                return _mails.ToArray();
        }

        // A mail server on loopback that takes every mail and keeps its text.
        private void Receive()
        {
            // Serves one client at a time; the loop ends when _smtp.Stop in Dispose makes
            // AcceptTcpClient throw.
            while (true)
            {
                System.Net.Sockets.TcpClient accepted;
                try
                {
                    accepted = _smtp.AcceptTcpClient();
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return;
                }
                using (var client = accepted)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                    // Sends the 220 greeting first. Every command other than DATA and QUIT, such
                    // as EHLO, MAIL FROM or RCPT TO, is answered with 250, so any sender and
                    // recipient are accepted.
                    writer.WriteLine("220 localhost");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var command = line.ToUpperInvariant();
                        if (command.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            var mail = new StringBuilder();
                            // Keeps headers and body up to the line holding only "."; a line
                            // starting ".." is kept as sent, and a mail cut off by a closed
                            // connection is still stored.
                            while ((line = reader.ReadLine()) != null && line != ".")
                                mail.AppendLine(line);
                            lock (_mails)
                                _mails.Add(mail.ToString());
                            writer.WriteLine("250 kept");
                        }
                        else if (command.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the app first, then stops the listener (which ends Receive), then the base
        /// server.
        /// </summary>
        void IDisposable.Dispose()
        {
            _app.Dispose();
            _smtp.Stop();
            base.Dispose();
        }
    }

    public static class TestExtensions
    {
        public static System.Security.SecureString ToSecureStringForTests(this string value)
        {
            return Velrania.Server.Core.Extensions.StringExtensions.ToSecureString(value);
        }
    }

    [CollectionDefinition("control panel")]
    public class ControlPanelCollection : ICollectionFixture<ControlPanelServer>
    {
    }

    // A browser: keeps cookies, follows redirects, and posts forms with the anti-forgery token of
    // the last page it read.
    public class Browser
    {
        private readonly CookieContainer _cookies = new CookieContainer();
        /// <summary>
        /// The last token seen in any response; it is null until such a page has been read, and
        /// Post then sends no token.
        /// </summary>
        private string _token;

        public class Page
        {
            public int Status;
            public string Url;
            public string Text = "";
        }

        public Page Get(string path)
        {
            return Send("GET", path, null);
        }

        /// <summary>
        /// fields are name, value pairs; for example Post("/x", "a", "1 2") sends a=1+2 plus the
        /// token. An odd count throws at fields[i + 1].
        /// </summary>
        public Page Post(string path, params string[] fields)
        {
            var form = new List<string>();
            for (var i = 0; i < fields.Length; i += 2)
                form.Add(HttpUtility.UrlEncode(fields[i]) + "=" + HttpUtility.UrlEncode(fields[i + 1]));
            if (_token != null)
                form.Add("__RequestVerificationToken=" + HttpUtility.UrlEncode(_token));
            return Send("POST", path, string.Join("&", form));
        }

        // A raw upload as the pages' upload scripts send it: the body, the X-File-* headers and
        // the page's anti-forgery token as "aft".
        public Page Upload(string path, byte[] body, string name)
        {
            // Appends aft with & when the path already has a query, otherwise with ?.
            return Send("POST", path + (path.Contains("?") ? "&" : "?") + "aft=" + HttpUtility.UrlEncode(_token), body, name);
        }

        // A multipart form with the page's anti-forgery token: fields, then files (name, file name, text).
        public Page PostFiles(string path, string[] fields, params string[] files)
        {
            var boundary = "----" + Guid.NewGuid().ToString("N");
            var body = new StringBuilder();
            // Unlike Post, the token is always added here, and a null token gives an empty value;
            // names and values are not escaped.
            var parts = fields.Concat(new[] { "__RequestVerificationToken", _token }).ToArray();
            for (var i = 0; i < parts.Length; i += 2)
                body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + parts[i] + "\"\r\n\r\n" + parts[i + 1] + "\r\n");
            for (var i = 0; i < files.Length; i += 3)
                body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + files[i] + "\"; filename=\"" + files[i + 1] + "\"\r\nContent-Type: application/octet-stream\r\n\r\n" + files[i + 2] + "\r\n");
            body.Append("--" + boundary + "--\r\n");
            return Send("POST", path, Encoding.UTF8.GetBytes(body.ToString()), null, "multipart/form-data; boundary=" + boundary);
        }

        private Page Send(string method, string path, string form)
        {
            return Send(method, path, form == null ? null : Encoding.UTF8.GetBytes(form), null);
        }

        private Page Send(string method, string path, byte[] body, string upload, string type = null)
        {
            // Absolute URLs are used as given; other paths get Url in front.
            var request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : ControlPanelServer.Url + path);
            request.Method = method;
            request.CookieContainer = _cookies;
            request.Timeout = 120000;
            if (upload != null)
            {
                request.Headers["X-File-Name"] = upload;
                request.Headers["X-File-Type"] = "application/zip";
                // X-File-Size is the body's length, so an upload needs a non-null body.
                request.Headers["X-File-Size"] = body.Length.ToString();
            }
            if (body != null)
            {
                // An explicit type wins; otherwise uploads go as octet-stream and forms as
                // URL-encoded.
                request.ContentType = type ?? (upload != null ? "application/octet-stream" : "application/x-www-form-urlencoded");
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            var response = HostedApp.Answer(request);
            if (response == null)
                return new Page();
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Url is the path and query of ResponseUri, the final address after any redirects.
                var page = new Page { Status = (int)response.StatusCode, Url = response.ResponseUri.PathAndQuery, Text = reader.ReadToEnd() };
                // The first pattern matches the usual attribute order of the hidden input; the
                // second allows any attributes between name and value. Without a match the earlier
                // token is kept.
                var token = Regex.Match(page.Text, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"");
                if (!token.Success)
                    token = Regex.Match(page.Text, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]*)\"");
                if (token.Success)
                    _token = HttpUtility.HtmlDecode(token.Groups[1].Value);
                return page;
            }
        }

        /// <summary>
        /// The GET first collects the cookie and anti-forgery token that the POST needs.
        /// </summary>
        public Page SignIn(string username, string password)
        {
            Get("/Account/LogOn");
            return Post("/Account/LogOn", "userName", username, "password", password);
        }
    }
}
