/*
 * Checks a username and password against the salted hash stored for that user in RavenDB, and
 * keeps the failed-attempt count up to date. Lockout is checked first, and a wrong password is
 * recorded before the bad-login count is checked.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Xml;
using Raven.Abstractions.Extensions;
using Raven.Client;
using Raven.Client.UniqueConstraints;
using NLog;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using System.Security;
using System.Web;

namespace Velrania.Server.Core.Providers
{
    public class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        #region Constructor

        public DefaultAuthenticationProvider(IDocumentStore store, IInstanceService instance)
        {
            _store = store;
            _instance = instance;
        }
        #endregion

        #region Public Members

        public bool Authenticate(ref string username, SecureString password, string sid = null, XmlDocument saml = null)
        {
            var sw = Stopwatch.StartNew();

            // An empty or null username returns false before any lockout check or store access.
            if (string.IsNullOrEmpty(username))
            {
                return false;
            }

            AuthenticationUtil.CheckAccountLockout(_store, username);

            using (var session = _store.OpenSession())
            {
                var user = session.LoadByUniqueConstraint<User>(x => x.Username, username);

                if (user == null)
                {
                    // An unknown username fails without recording a failed attempt.
                    return false;
                }

                // The supplied password is hashed with the user's stored salt and compared as a
                // string against the stored hash.
                var ok = CryptoUtil.HashPassword(password, user.PasswordSalt) == user.PasswordHash;
                
                if (!ok)
                {
                    // The attempt is recorded before the count is checked, so the current failure
                    // is included in the count.
                    AuthenticationUtil.RecordFailedLogin(_store, _instance, username);
                    AuthenticationUtil.CheckBadLoginCount(_store, _instance, username);
                }
                else
                {
                    AuthenticationUtil.ClearBadLogins(_store, username);
                }  

                // Elapsed time is logged only when a stored user was found and compared.
                _logger.Elapsed("Authenticate", sw);

                return ok;
            }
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

        #region Non-Public

        internal readonly IDocumentStore _store;

        private readonly IInstanceService _instance;

        /// <summary>
        /// The default logger instance.
        /// </summary>
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
