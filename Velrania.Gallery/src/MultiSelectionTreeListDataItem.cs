namespace Velrania.Gallery
{
    /// <summary>
    /// A tree list item with a (label) property like another other to be used as a data row.<para />
    /// Used by the <see cref="SelectorGroup"/> widnows/pages to present a multi-select tree list
    /// </summary>
    public class MultiSelectionTreeListDataItem
    {
        /// <summary>
        /// Label
        /// </summary>
        public string Label { get; set; }
    }
}
