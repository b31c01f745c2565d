/*
 * Stands in for ComponentArt's licence check, which each control calls when its template is
 * applied. The stand-in holds no licence key and accepts none, so no licence is ever found: like
 * .NET's LicenseManager.Validate, VerifyLicense then throws a LicenseException naming the control's
 * type, and the control does not come up.
 */
using System.ComponentModel;

namespace ComponentArt.Win.DataVisualization
{
    public static class Licensing
    {
        public static void VerifyLicense(object control)
        {
            throw new LicenseException(control.GetType(), control,
                "No ComponentArt licence was found for " + control.GetType().FullName + ".");
        }
    }
}
