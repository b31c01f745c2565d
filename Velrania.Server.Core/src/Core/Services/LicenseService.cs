/*
 * Holds the instance service and document store for license checks, and resolves the license to
 * LicenseUtil.Unlicensed when loaded. Restriction checks take an action type and an optional
 * context, which for user checks is expected to be the username.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Raven.Client;
using Raven.Client.Linq;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;

namespace Velrania.Server.Core.Services
{
    public class LicenseService : ILicenseService
    {
        private readonly IInstanceService _instance;
        private readonly IDocumentStore _store;
        private License _license;

        public LicenseService(IInstanceService instance, IDocumentStore store)
        {
            _instance = instance;
            _store = store;
        }

        /// <summary>
        /// Sets the current license to the unlicensed value.
        /// </summary>
        private void LoadLicense()
        {
            _license = LicenseUtil.Unlicensed;
        }

        /// <summary>
        /// Throws when the license does not allow the action: adding a registered user beyond the
        /// licensed user count, or signing a guest in without guest access.
        /// </summary>
        public void EnforceRestrictions(LicenseRestrictedActions actiontype, object context = null)
        {
            if (_license == null)
            {
                LoadLicense();
            }

            switch (actiontype)
            {
                case LicenseRestrictedActions.AddRegisteredUser:
                    CheckUserLimit(GetUsernameFromContext(context));
                    break;
                case LicenseRestrictedActions.AuthorizeGuest:
                    CheckGuestAccess(GetUsernameFromContext(context));
                    break;
            }
        }

        #region Private functions

        /// <summary>
        /// Throws ArgumentException unless the context is a non-null string, and returns that
        /// string as the username.
        /// </summary>
        private string GetUsernameFromContext(object context)
        {
            if ((context == null) || !(context is string))
                throw new ArgumentException("context must be the username.");
            return context as string;
        }

        /// <summary>
        /// Counts the registered users as the ItemCounts index does (neither the admin nor the
        /// guest user); a new user is refused once that count reaches the licensed number.
        /// </summary>
        private void CheckUserLimit(string username)
        {
            object limit;
            if (!LicenseUtil.TryGetRestiction(_license, Const.LICENSE_RESTRICTION_USERLIMIT, out limit))
            {
                return;
            }

            int count;
            using (var session = _store.OpenSession())
            {
                var users = session.Query<ItemCounts.Result, ItemCounts>()
                    .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                    .FirstOrDefault(x => x.Item == "users_in_instance");
                count = users == null ? 0 : users.Count;
            }

            if (count >= Convert.ToInt32(limit))
            {
                throw new QuotaExceededException(string.Format("The license allows {0} users; {1} cannot be added.", limit, username));
            }
        }

        private void CheckGuestAccess(string username)
        {
            object allowed;
            if (!LicenseUtil.TryGetRestiction(_license, "GuestAccess", out allowed) || !Convert.ToBoolean(allowed))
            {
                throw new UnauthorizedAccessException(string.Format("The license does not allow {0} access.", username));
            }
        }
        #endregion
    }
}
