/*
 * Contract for elements that publish dashboard parameters and resolve their typed values,
 * optionally against a given data context.
 */
using System.Collections.Generic;

namespace Velrania.Runtime
{
    /// <summary>
    /// This interface is implemented by elements that can provide context dashboard parameters.
    /// </summary>
    public interface IProvideDashboardParameters
    {
        /// <summary>
        /// The flag tells the implementer whether initiator parameters belong in the returned
        /// sequence.
        /// </summary>
        IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters);

        /// <summary>
        /// Return the value of the parameter.  The result will be typed.
        /// </summary>
        object GetDashboardParameterValue(DashboardParameter parameter);

        /// <summary>
        /// Return the value of the parameter.  The result will be typed.
        /// </summary>
        object GetDashboardParameterValue(DashboardParameter parameter, object dataContext);
    }
}
