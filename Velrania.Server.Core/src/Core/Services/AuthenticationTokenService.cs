/*
 * Issues, looks up, refreshes and deletes authentication tokens stored as RavenDB documents, each
 * linking a token id to a user id. Generate finds a user by unique username and stores a new token
 * whose document id becomes the token string handed back to callers. In Active Directory mode it
 * can also match the bare name inside user@domain or DOMAIN\name forms. ResolveUserId maps a token
 * back to its user and rewrites the token's Created time through a server-side patch once it is
 * over a minute old. Every method opens and disposes its own session, so no loaded documents are
 * shared between calls.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Velrania.Server.Core.Interfaces;
using Raven.Abstractions.Data;
using Raven.Client;
using System.Text.RegularExpressions;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Services
{
    public class AuthenticationTokenService: IAuthenticationTokenService
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IDocumentStore _store;
        private readonly IInstanceService _instance;
        private readonly ILicenseService _license;

        public AuthenticationTokenService(IDocumentStore store, IInstanceService instance, ILicenseService license)
        {
            _store = store;
            _instance = instance;
            _license = license;
        }

        /// <summary>
        /// Returns the token document, or null when no document has that id; the debug line is
        /// written in both cases.
        /// </summary>
        public AuthenticationToken Get(string token)
        {
            AuthenticationToken result = null;

            using (var session = _store.OpenSession())
            {
                result = session.Load<AuthenticationToken>(token);
            }

            _logger.Debug("Loaded auth token {0}.", token);

            return result;
        }

        /// <summary>
        /// Returns the token's user id, or null when the token is unknown. Any exception is logged
        /// as a warning and not rethrown, so a failure after the load, such as in the patch, still
        /// returns the user id already read.
        /// </summary>
        public string ResolveUserId(string token)
        {
            string result = null;
            ScriptedPatchRequest patchRequest = null; 

            try
            {
                using (var session = _store.OpenSession())
                {
                    var authenticationToken = session.Load<AuthenticationToken>(token);

                    if (authenticationToken != null)
                    {
                        result = authenticationToken.UserId;

                        // Refreshes Created at most once a minute: a token created at 10:00 and
                        // resolved at 10:00:30 is left alone, while at 10:01:30 it is patched.
                        if (authenticationToken.Created.AddMinutes(1) < DateTime.UtcNow)
                        {
                            patchRequest = new ScriptedPatchRequest
                            {
                                Script = "this.Created = utcnow;",
                                Values =
                                             {
                                                 { "utcnow", DateTime.UtcNow }
                                             }
                            };

                            // The patch is sent through the store's database commands rather than
                            // the session, so it applies without SaveChanges and the loaded object
                            // keeps its old Created value.
                            session.Advanced.DocumentStore.DatabaseCommands.Patch(authenticationToken.Id, patchRequest);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // log and swallow exception
                _logger.Warn("Failed to resolve auth token {0}: {1}", token, e.ToString());
            }

            _logger.Debug("Resolved auth token {0} to user {1}.", token, result);

            return result;
        }

        /// <summary>
        /// Returns the new token id, or null if no user matches or the guest license check throws.
        /// </summary>
        public string Generate(string username)
        {
            // Force licensing on guest logins
            if (username == "guest")
            {
                try
                {
                    // Only for the literal username guest: a throwing license check is logged at
                    // Info and ends the call with null before any user lookup.
                    _license.EnforceRestrictions(LicenseRestrictedActions.AuthorizeGuest, username);
                }
                catch (Exception e)
                {
                    _logger.Info(e.Message);
                    return null;
                }
            }

            string result = null;

            using (var session = _store.OpenSession())
            {
                var user = session.LoadByUniqueConstraint<User>(x => x.Username, username);

                // 'username' is coming from AD and might not match the username we have in RavenDB
                // so we try to match on 'username' part if a <domain>\username or username@domain is provided
                if (user == null && _instance.Load().Settings["authtype"] == "ad")
                {
                    var regex1 = new Regex(@"^(?<username>[\w+.-]+)@(?<domain>[\w+.-]+)$"); // e.g. user@domain
                    var regex2 = new Regex(@"^(?<domain>[\w+.-]+)\\(?<username>[\w+.-]+)$"); // e.g. DOMAIN\user

                    // user@domain is tried first; DOMAIN\name looks up name, and a value matching
                    // neither pattern leaves user null.
                    if (regex1.IsMatch(username))
                    {
                        user = session.LoadByUniqueConstraint<User>(x => x.Username, regex1.Match(username).Groups["username"].Value);
                    }
                    else if (regex2.IsMatch(username))
                    {
                        user = session.LoadByUniqueConstraint<User>(x => x.Username, regex2.Match(username).Groups["username"].Value);
                    }
                }
                
                if (user != null)
                {
                    var token = new AuthenticationToken()
                    {
                        UserId = user.Id,
                    };

                    // The token id read after SaveChanges is assigned when the document is stored,
                    // and it is the string callers later pass to Get, ResolveUserId and Remove.
                    session.Store(token);
                    session.SaveChanges();

                    result = token.Id;

                    _logger.Debug("Generated auth token {0} for user {1}.", result, user.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Deleting an unknown or already removed token does nothing and raises no error.
        /// </summary>
        public void Remove(string token)
        {
            using (var session = _store.OpenSession())
            {
                var authToken = session.Load<AuthenticationToken>(token);

                // Token might get removed if this is a manual authentication in which case we won't be able to load it, thus ignore those cases
                if (authToken != null)
                {
                    session.Delete(authToken);
                    session.SaveChanges();
                }
            }
        }
    }
}
