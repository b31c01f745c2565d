namespace Velrania.Runtime
{
    /// <summary>
    /// Search pattern enum determines how the data fields will be searched in  the given input tables 
    /// </summary>
    public enum InputColumnCollectionKind
    {
        /// <summary>
        /// The table will be searched for a single found field 
        /// </summary>
        SingleColumn = 0,
        /// <summary>
        ///  Multipleccurrunce of the specified data field found in the same table
        ///and will be returned 
        /// </summary>
        MultipleColumn = 1,
        /// <summary>
        /// All the fields will  be returned for the given data provider
        /// </summary>
        AllColumns = 2,
    }
}
