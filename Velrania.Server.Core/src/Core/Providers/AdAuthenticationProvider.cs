/*
 * Decides whether a sign-in is valid, either by querying the company directory directly or by
 * asking the server's web API, and keeps the failed-login bookkeeping in step with the outcome.
 * Authenticate picks the route, then clears the failure count on success or checks lockout and the
 * bad-login count on failure. AuthenticateWithActiveDirectory builds a PrincipalContext from
 * whichever settings are present (service account, Domain, or the domain embedded in the
 * username), then verifies the user by SID or by credentials. In every route, a user counts as
 * valid only if a matching username also exists in the RavenDB user store.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

using Raven.Abstractions.Extensions;
using Raven.Client;
using Raven.Client.Authorization;
using NLog;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using System.DirectoryServices;
using Raven.Client.UniqueConstraints;
using RestSharp;

namespace Velrania.Server.Core.Providers
{
    /// <summary>
    /// Represents an <see cref="IAuthenticationProvider"/> that authenticates against Active Directory
    /// </summary>
    public class AdAuthenticationProvider : IAuthenticationProvider
    {
        #region Constructor

        /// <summary>
        /// Constructs a new instance of <see cref="AdAuthenticationProvider"/>
        /// </summary>
        /// <param name="store"></param>
        /// <param name="instance"></param>
        public AdAuthenticationProvider(IDocumentStore store, IInstanceService instance)
        {
            _store = store;
            _instance = instance;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the ad domain to authenticate with. This property is required
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the ad server to auth with. This is optional if your machine is joined to the domain.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the service account username used to authenticate with ad. This property is optional if your machine
        /// is already joined to the domain.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the service account password used to authenticate with ad. This property is optional if your machine 
        /// is already joined to the domain.
        /// </summary>
        public string Password { get; set; }

        #endregion

        #region Public Members

        /// <summary>
        /// Returns true only when the chosen route confirms the user. The username is passed by
        /// ref, but this method never reassigns it.
        /// </summary>
        public bool Authenticate(ref string username, SecureString password, string sid = null, XmlDocument saml = null)
        {
            bool result = false;

            // In the core service the directory is queried in-process. Anywhere else, the check
            // goes to the API, which runs this same provider on the core side.
            if (ProcessUtil.IsRunningInCoreService(_store))
            {
                result = AuthenticateWithActiveDirectory(username, password, sid);
            }
            else
            {
                var rc = ApiUtil.GetRestClient(_instance, true);
                var request = new RestRequest(Method.POST);
                request.RequestFormat = DataFormat.Json;

                // INTERNAL JWT USERS need to validate against the Service because they have no sid
                if (sid == null)
                {
                    // Callers without a SID send the plain-text password, so the service can
                    // validate it against its own user store.
                    request.Resource = "auth/validate";
                    request.AddBody(new KeyValuePair<string, string>(username, password.ToUnsecureString()));
                }
                else
                {
                    request.Resource = "auth/validatesid";
                    // With a SID, the pair carries the SID in place of the password, so the
                    // service can match the user by identity.
                    request.AddBody(new KeyValuePair<string, string>(username, sid));
                }

                var response = rc.Execute(request);
                // A non-OK status returns false at once, skipping both the lockout check and the
                // bad-login count below.
                if (response.StatusCode != HttpStatusCode.OK)
                    return false;

                // The body must be "true" or "false" (case-insensitive); any other content makes
                // bool.Parse throw a FormatException out of this method.
                result = bool.Parse(response.Content);
            }

            if (result)
            {
                AuthenticationUtil.ClearBadLogins(_store, username);
            }
            else
            {
                // Only lockout and the count are checked here. Recording the failed attempt
                // happens inside AuthenticateWithActiveDirectory, and only on the direct-directory
                // path.
                AuthenticationUtil.CheckAccountLockout(_store, username);
                AuthenticationUtil.CheckBadLoginCount(_store, _instance, username);
            }

            return result;
        }

        /// <summary>
        /// Authenticates using Active Directory.
        /// </summary>
        /// <param name="username">The username to authenticate.</param>
        /// <param name="password">The password to use to authentiate.</param>
        /// <param name="sid">Optional security identifier to locate the user in Active Directory</param>
        /// <returns></returns>
        private bool AuthenticateWithActiveDirectory(string username, SecureString password, string sid = null)
        {
            var sw = Stopwatch.StartNew();

            PrincipalContext pc = null;

            try
            {
                var reUpnIdentity = new Regex(@"^(?<username>[\w+.-]+)@(?<domain>[\w+.-]+)$");
                // Matches names like "CORP\jdoe", giving domain "CORP" and username "jdoe".
                var reSamAccountName = new Regex(@"^(?<domain>[\w+.-]+)\\(?<username>[\w+.-]+)$");

                // All four settings are required to bind to an explicit server with the service
                // account.
                if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password)
                    && !string.IsNullOrEmpty(Domain) && !string.IsNullOrEmpty(Server))
                {
                    // Turns the dotted domain into a container path; for example,
                    // "corp.example.com" becomes "DC=corp,DC=example,DC=com".
                    pc = new PrincipalContext(ContextType.Domain, Server,
                        "DC=" + string.Join(",DC=", Domain.Split('.')), Username, Password);
                }

                // Use the currently configured Domain on the local machine
                else if (!string.IsNullOrEmpty(Domain))
                {
                    // For a SID lookup with a service account configured, the service account
                    // binds and Domain doubles as the server name. Otherwise the signing-in user's
                    // own credentials open the context.
                    if (sid != null && Username != null && Password != null)
                    {
                        // Assume Domain == Server in this case
                        pc = new PrincipalContext(ContextType.Domain, Domain, Username, Password);
                    }
                    else
                    {
                        pc = new PrincipalContext(ContextType.Domain, Domain, username, password.ToUnsecureString());
                    }
                }

                // Server was supplied in the upn - ex: username@domain.com (UPN) or DOMAIN\username (SAM)
                else if (string.IsNullOrEmpty(Domain))
                {
                    // Without Domain, the domain comes from the username itself: the UPN form is
                    // tried first, then the SAM form.
                    if (sid != null && Username != null && Password != null)
                    {
                        pc = new PrincipalContext(ContextType.Domain,
                            (reUpnIdentity.IsMatch(username)
                                ? reUpnIdentity.Match(username).Groups["domain"].Value
                                : reSamAccountName.Match(username).Groups["domain"].Value),
                            Username,
                            Password);
                    }
                    else
                    {
                        if (reUpnIdentity.IsMatch(username))
                        {
                            // The UPN path returns early below, so lockout is checked here instead
                            // of at the shared credential check further down.
                            AuthenticationUtil.CheckAccountLockout(_store, username);

                            using (var root = new DirectoryEntry("LDAP://RootDSE"))
                            {
                                _logger.Debug("Getting RootDSE naming context...");
                                string defaultNamingContext = root.Properties["DefaultNamingContext"].Value as string;
                                _logger.Debug("RootDSE naming context is {0}", defaultNamingContext);

                                string directoryPath = "LDAP://" + defaultNamingContext;

                                // Binds to the forest's default naming context with the user's own
                                // UPN and password, instead of using a PrincipalContext.
                                using (var de = new DirectoryEntry(directoryPath,
                                    username,
                                    password.ToUnsecureString(),
                                    AuthenticationTypes.Secure))
                                {
                                    _logger.Debug("Try get NativeObject...");
                                    de.Options.Referral = ReferralChasingOption.All;
                                    // Reading NativeObject forces the actual bind, so bad credentials
                                    // throw a DirectoryServicesCOMException here, which is handled by
                                    // the catch at the end.
                                    var nObj = de.NativeObject;
                                    _logger.Debug("Got NativeObject...");
                                }
                            }

                            using (var session = _store.OpenSession())
                            {
                                // A successful directory bind is not enough: the UPN must also
                                // exist as a username in the local store.
                                var adUser = session.LoadByUniqueConstraint<User>(x => x.Username, username);
                                bool isAdUserInVelraniaUsersDB = adUser != null;

                                if (isAdUserInVelraniaUsersDB)
                                    _logger.Debug("Authentication success!");
                                else
                                    _logger.Debug("Authentication failure!");

                                // This return skips the PrincipalContext checks and the
                                // elapsed-time log below.
                                return isAdUserInVelraniaUsersDB;
                            }
                        }

                        // SAM (domain\\username)
                        if (reSamAccountName.IsMatch(username))
                        {
                            _logger.Debug("AD match SAM: {0} {1}", reSamAccountName.Match(username).Groups["domain"].Value, reSamAccountName.Match(username).Groups["username"].Value);

                            // Opens the context against the domain from the SAM name, using the
                            // bare username part and the password as its credentials.
                            pc = new PrincipalContext(ContextType.Domain,
                                reSamAccountName.Match(username).Groups["domain"].Value,
                                reSamAccountName.Match(username).Groups["username"].Value,
                                password.ToUnsecureString());
                        }
                    }
                }

                var isValid = false;

                // A null pc means no route applied, for example an unmatched username with no
                // Domain set, and the method returns false.
                if (pc != null)
                {
                    _logger.Debug("We have a PrincipalContext!");

                    if (sid != null)
                    {
                        _logger.Debug("Attempt AD SID: {0}", sid);

                        // only check the server we created the PrincipalContext for
                        var up = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, sid);
                        // An Enabled value of null counts as enabled; only an explicit false
                        // rejects the user.
                        if (up != null && up.Enabled.GetValueOrDefault(true))
                        {
                            using (var session = _store.OpenSession())
                            {
                                // Check samaccountname
                                // Check upn if we got nothing from the sam account name
                                var user = session.LoadByUniqueConstraint<User>(x => x.Username, up.SamAccountName)
                                           ?? session.LoadByUniqueConstraint<User>(x => x.Username, up.UserPrincipalName);

                                if (user != null && user.IsLockedOut)
                                {
                                    // A locked-out account does not reach the caller as an
                                    // exception: the general catch below logs it and the method
                                    // returns false.
                                    throw new AccountLockedOutException();
                                }

                                isValid = (user != null);
                            }
                        }
                    }
                    else
                    {
                        AuthenticationUtil.CheckAccountLockout(_store, username);

                        _logger.Debug("Attempt AD FindByIdentity: {0}", username);

                        // because an upn or sam account name wont work without a context,
                        // we need to be sure the local machine is joined to the right domain
                        if (UserPrincipal.FindByIdentity(pc, username) != null)
                        {
                            _logger.Debug("Found AD FindByIdentity: {0}. Attempt ValidateCredentials...", username);

                            // The full username string is validated as given, using Negotiate.
                            bool adUserHasValidCredentials = pc.ValidateCredentials(username, password.ToUnsecureString(), ContextOptions.Negotiate);

                            if (adUserHasValidCredentials)
                            {
                                _logger.Debug("ValidateCredentials success. Attempt Velrania username validate...");

                                using (var session = _store.OpenSession())
                                {
                                    isValid = (session.LoadByUniqueConstraint<User>(x => x.Username, username) != null);

                                    if (isValid)
                                        _logger.Debug("Authentication success!");
                                    else
                                        _logger.Debug("Authentication failure!");
                                }
                            }
                            else
                            {
                                // Only a wrong password for a directory user that was found adds a
                                // failed attempt.
                                AuthenticationUtil.RecordFailedLogin(_store, _instance, username);
                            }
                        }
                    }
                }

                _logger.Elapsed("AuthenticateWithActiveDirectory", sw);

                return isValid;
            }
            catch (DirectoryServicesCOMException e)
            {
                // Only directory errors whose message mentions "password" count as failed logins.
                // Any other directory error returns false without logging.
                if (e.Message.Contains("password"))
                {
                    AuthenticationUtil.RecordFailedLogin(_store, _instance, username);
                    _logger.Error(e.Message);
                }
            }
            catch (Exception ex)
            {
                // Every other failure, including AccountLockedOutException, ends in a logged
                // message and a false result.
                _logger.Error(ex.Message);
            }
            finally
            {
                if (pc != null)
                    pc.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Sign-in from the HTTP context or a request is not offered by this provider; all three
        /// members throw NotSupportedException.
        /// </summary>
        public bool AuthenticateHttpContext(ref string username)
        {
            throw new NotSupportedException();
        }

        public bool AuthenticateHttpRequest(ref string username, HttpRequestBase request)
        {
            throw new NotSupportedException();
        }

        public bool AuthenticateHttpRequest(ref string username, HttpListenerRequest request)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Non-Public Properties/Members

        private readonly IDocumentStore _store;

        private readonly IInstanceService _instance;

        /// <summary>
        /// The default logger instance.
        /// </summary>
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
