namespace Velrania.Runtime
{
    /// <summary>
    /// Marks an element that filters the dashboard by time (the time navigator). The dashboard lays such
    /// elements out first, and a time filter never filters another time filter.
    /// </summary>
    public interface ITimeFilterElement
    {
    }
}
