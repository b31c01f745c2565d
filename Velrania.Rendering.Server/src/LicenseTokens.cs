/*
 * Holds the tokens read for the application and reduces them, per product GUID, to a LicenseLevel.
 * It also offers lookups for a current trial token or any trial token.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Rendering.Server
{
    internal class LicenseTokens : List<LicenseToken>
    {
        internal LicenseLevel GetLicenseLevel(Guid guid)
        {
            var result = LicenseLevel.Unlicensed;
            // Non-trial tokens take precedence: only when none match the GUID do trial tokens
            // decide between InTrial, ExpiredTrial and Unlicensed.
            var nonTrialTokens = this.Where(x => x.LicenseGuid == guid && !x.IsTrial);
            if (nonTrialTokens.Count() > 0)
            {
                var level = nonTrialTokens.Max(x => x.LicenseLevel);
                // The highest level wins, so levels 1 and 10 give 10 and therefore InTrial; any
                // other maximum leaves the result Unlicensed.
                if (level == 10)
                {
                    result = LicenseLevel.InTrial;
                }
                else if (level == 1)
                {
                    result = LicenseLevel.NonEnterprise;
                }
            }
            else
            {
                if (this.Any(x => x.LicenseGuid == guid && x.IsCurrentTrial))
                {
                    result = LicenseLevel.InTrial;
                }
                else if (this.Any(x => x.LicenseGuid == guid && x.IsTrial))
                {
                    result = LicenseLevel.ExpiredTrial;
                }
            }
            return result;
        }

        internal bool HasTrial(Guid guid)
        {
            return this.Any(x => x.LicenseGuid == guid && x.IsCurrentTrial);
        }

        internal LicenseToken GetTrialToken(Guid guid)
        {
            return this.FirstOrDefault(x => x.LicenseGuid == guid && x.IsTrial);
        }
    }
}
