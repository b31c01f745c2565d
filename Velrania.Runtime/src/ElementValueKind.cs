namespace Velrania.Runtime
{
    /// <summary>
    /// Element Value Kind enum contains information about kind of values provided by dashboard element
    /// </summary>
    public enum ElementValueKind
    {
        /// <summary>
        /// value kind is not determined, 
        /// </summary>
        Unknown,
        /// <summary>
        /// All values return by this element relate to the same key 
        /// </summary>
        SingleValuePerArgument,
        /// <summary>
        /// Values returned by this element relate to different keys    
        /// </summary>
        MultipleValuePerArgument
    }
}
