using System.Collections.Generic;

namespace Velrania.Runtime
{
    /// <summary>
    /// Interface that can be implemented to determine which simulated fields will be required
    /// if a list filter or time navigator are present
    /// </summary>
    public interface ICanProvideRequiredSimulatedFields
    {
        /// <summary>
        /// Based on whether the dashboard contains a time navigator and/or list filter, returns a list of simulated fields
        /// that are required to be present in this element for it to function normally
        /// </summary>
        /// <param name="thereIsTimeNavigator">Whether the dashboard contains a TimeNavigator</param>
        /// <param name="thereIsSimulatedListFilter">Whether the dashboard contains a List filter</param>
        /// <returns>A list of required simulated fields for the given conditions</returns>
        IList<string> GetRequiredSimulatedFields(bool thereIsTimeNavigator, bool thereIsSimulatedListFilter);
    }
}
