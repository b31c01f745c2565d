namespace Velrania.Runtime
{
    /// <summary>
    /// Object Model for drill through.
    /// </summary>
    public interface IDrillThroughElement
    {
        /// <summary>
        /// Gets the Schema for drill through in this element.
        /// </summary>
        DrillThroughDashboardSchema DrillThroughSchema { get; }
    }
}
