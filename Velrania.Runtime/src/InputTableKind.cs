namespace Velrania.Runtime
{
    /// <summary>
    /// The list or tables to search in.
    /// </summary>
    public enum InputTableKind
    {
        /// <summary>
        /// Time Tables
        /// </summary>
        TimeTable = 0,
        /// <summary>
        /// Categorical tables
        /// </summary>
        CategorialTable = 1,
        /// <summary>
        /// Search all tables
        /// </summary>
        AnyTable = 2
    }
}
