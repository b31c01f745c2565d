/*
 * Sign-in rules shared by the providers and the apps: which provider serves a user (the instance's
 * authtype setting, but always the default provider for the built-in admin and guest users), the
 * account lockout check, and bad-login counting. Each failed login is stored as a badlogin/<user>
 * document; when the count within the last badloginwindow minutes reaches badloginthreshold
 * (0 turns counting off) the account is locked out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Raven.Client;
using Raven.Client.UniqueConstraints;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Util
{
    public static class AuthenticationUtil
    {
        private static readonly IDictionary<string, AuthenticationProvider> _providers = new Dictionary<string, AuthenticationProvider>
        {
            { Const.AUTHTYPE_DEFAULT, AuthenticationProvider.Default },
            { Const.AUTHTYPE_AD, AuthenticationProvider.AD },
            { Const.AUTHTYPE_AFDS, AuthenticationProvider.ADFS },
            { Const.AUTHTYPE_EXTERNAL, AuthenticationProvider.External }
        };

        public static Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata> ResolveProvider(
            IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers, IDocumentStore store, string username)
        {
            var kind = AuthenticationProvider.Default;

            if (!UserNeedsDefaultAuth(store, username))
            {
                string authtype = null;
                using (var session = store.OpenSession())
                {
                    var instance = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                    if (instance != null && instance.Settings != null)
                    {
                        instance.Settings.TryGetValue(Const.AUTHTYPE_ID, out authtype);
                    }
                }

                if (authtype != null && _providers.ContainsKey(authtype))
                {
                    kind = _providers[authtype];
                }
            }

            return providers.FirstOrDefault(x => x.Metadata.Provider == kind);
        }

        /// <summary>
        /// The built-in admin and guest accounts live only in the store, so they always sign in
        /// with a password, whatever the instance's sign-in type.
        /// </summary>
        public static bool UserNeedsDefaultAuth(IDocumentStore store, string username)
        {
            return string.Equals(username, "admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(username, "guest", StringComparison.OrdinalIgnoreCase);
        }

        public static void CheckAccountLockout(IDocumentStore store, string username)
        {
            using (var session = store.OpenSession())
            {
                var user = session.LoadByUniqueConstraint<User>(x => x.Username, username);
                if (user != null && user.IsLockedOut)
                {
                    throw new AccountLockedOutException();
                }
            }
        }

        public static void RecordFailedLogin(IDocumentStore store, IInstanceService instance, string username)
        {
            if (GetSetting(instance, Const.BAD_LOGIN_THRESHOLD_ID) == 0)
            {
                return;
            }

            using (var session = store.OpenSession())
            {
                session.Store(BadLogin.Create(username));
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Locks the account and throws AccountLockedOutException once the failures recorded in
        /// the window reach the threshold.
        /// </summary>
        public static void CheckBadLoginCount(IDocumentStore store, IInstanceService instance, string username)
        {
            var threshold = GetSetting(instance, Const.BAD_LOGIN_THRESHOLD_ID);
            if (threshold == 0)
            {
                return;
            }

            var cutoff = DateTime.UtcNow.AddMinutes(-GetSetting(instance, Const.BAD_LOGIN_WINDOW_ID));
            var count = GetBadLoginKeys(store, username, cutoff).Count();

            if (count >= threshold)
            {
                using (var session = store.OpenSession())
                {
                    var user = session.LoadByUniqueConstraint<User>(x => x.Username, username);
                    if (user != null)
                    {
                        user.IsLockedOut = true;
                        session.SaveChanges();
                    }
                }

                throw new AccountLockedOutException();
            }
        }

        public static void ClearBadLogins(IDocumentStore store, string username)
        {
            foreach (var key in GetBadLoginKeys(store, username, DateTime.MinValue))
            {
                store.DatabaseCommands.Delete(key, null);
            }
        }

        /// <summary>
        /// Keys of this user's bad logins modified after the cutoff; the id is the prefix, the
        /// lower-case username and a 20-character suffix, so longer names sharing the prefix are
        /// left out.
        /// </summary>
        private static IEnumerable<string> GetBadLoginKeys(IDocumentStore store, string username, DateTime cutoff)
        {
            var prefix = Const.ID_BADLOGIN + username.ToLowerInvariant();

            return store.DatabaseCommands.StartsWith(prefix, null, 0, int.MaxValue, true)
                .Where(x => x.Key.Length == prefix.Length + 20)
                .Where(x => x.LastModified == null || x.LastModified.Value.ToUniversalTime() >= cutoff)
                .Select(x => x.Key)
                .ToArray();
        }

        /// <summary>
        /// The bad-login settings default to 5, as the service sets them when none is given.
        /// </summary>
        private static int GetSetting(IInstanceService instance, string key)
        {
            string value;
            var settings = instance.Load().Settings;
            return settings != null && settings.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? int.Parse(value) : 5;
        }
    }
}
