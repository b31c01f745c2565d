using System;

namespace Velrania.Rendering.Server
{
    /// <summary>
    /// Describes a license level (should be self explanatory)
    /// </summary>
    [Flags]
    public enum LicenseLevel
    {
        /// <summary>
        /// User has no access
        /// </summary>
        Unlicensed = 0,

        /// <summary>
        /// User has access, but cannot edit
        /// </summary>
        NonEnterprise = 1,

        /// <summary>
        /// User has full access
        /// </summary>
        Enterprise = 2,

        /// <summary>
        /// User is on trial
        /// </summary>
        InTrial = 3,

        /// <summary>
        /// User's trial expired
        /// </summary>
        ExpiredTrial = 4
    }
}
