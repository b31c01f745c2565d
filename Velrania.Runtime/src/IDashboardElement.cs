using System;

namespace Velrania.Runtime
{
    /// <summary>
    /// Object Model for dashboard elelement, that is a basis for all specific dashboard elements such as chart, gauge, text block , and others.
    /// </summary>
    public interface IDashboardElement
    {        
        /// <summary>
        /// Process change to the properties in schema. The derived class can overrride this method to implement its own implementation
        /// </summary>
        /// <param name="schemaItem">the schema item that has changed</param>
        /// <param name="newValue">the new value</param>
        /// <exception cref="NotSupportedException">Attempted to set unknown schama item</exception>
        void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue);
        
        /// <summary>
        /// Gets the object of DashbaordElementSchema that descirbes which properties gallery element has
        /// </summary>
        DashboardElementSchema Schema { get; }

        /// <summary>
        /// Gets or sets the data provider.
        /// </summary>
        /// <value>The data provider object to be used for rendering this gallery element.</value>
        /// <remarks>
        /// This gets automatically plugged in by the dashboard gallery object. 
        /// </remarks>
        DashboardDataProvider DataProvider { get; set; }
    }
}
