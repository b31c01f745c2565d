/*
 * Holds the instance service and document store for license checks, and resolves the license to
 * LicenseUtil.Unlicensed when loaded. Restriction checks take an action type and an optional
 * context, which for user checks is expected to be the username.
 */
using System;
using System.ServiceModel;
using Selberio.Licensing.Internal;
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

        public void EnforceRestrictions(LicenseRestrictedActions actiontype, object context = null)
        {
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

        private void CheckUserLimit(string username)
        {
        }

        private void CheckGuestAccess(string username)
        {
        }
        #endregion
    }
}
