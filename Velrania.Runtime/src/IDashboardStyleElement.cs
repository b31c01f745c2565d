using System.Windows;

namespace Velrania.Runtime
{    
    /// <summary>
    /// Interface for elements that can provide style
    /// </summary>
    public interface IDashboardStyleElement
    {
        /// <summary>
        /// Gets or sets the dashboard style object for this element. This property is set by the containing gallery
        /// object for the element. This is redundant with ElementContentChanged event provided by DashboardElementBase
        /// and should eventually be removed.
        /// </summary>
        /// <value>The dashboard style object to be used by the element.</value>
        DashboardStyle DashboardStyle { get; set; }
    }
}
