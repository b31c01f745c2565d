namespace Velrania.Runtime
{
    /// <summary>
    /// Interface for elements that render in a time context in a associated data provider
    /// </summary>
    public interface ITimeContextElement
    {
        /// <summary>
        /// Sets the time context for this element
        /// </summary>
        /// <value>The time context.</value>
        ComponentArt.Win.DataVisualization.Common.TimeContext TimeContext { set; }
    }
}
