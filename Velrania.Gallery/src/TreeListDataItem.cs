/*
 * One node of a tree list, built from a flat list whose items are linked through Key and
 * ParentKey. Children holds the linked child nodes, IsLeaf is derived from it, and Data keeps the
 * source object the node came from. Depth is stored as given, not computed from the tree.
 */
using System.Collections.ObjectModel;

namespace Velrania.Gallery
{
    /// <summary>
    /// Item for a tree-list
    /// </summary>
    public class TreeListDataItem
    {
        /// <summary>
        /// Create a new tree-list item
        /// </summary>
        public TreeListDataItem()
        {
            // The only assignment of Children (its setter is private), so it is never null and
            // IsLeaf can read Count without a check; a new item starts as a leaf.
            Children = new Collection<TreeListDataItem>();
        }

        /// <summary>
        /// Key to this item
        /// </summary>
        public object Key { get; set; }

        /// <summary>
        /// Key to this item's parent - an item will not be linked unless it has a parent.<para />
        /// The tree list creates a tree of a flat list on the fly.
        /// </summary>
        public object ParentKey { get; set; }

        private string _label;
        /// <summary>
        /// The label
        /// </summary>
        public string Label
        {
            get { return _label; }
            set
            {
                // A plain store with no change notification, so a label changed after binding is
                // not announced to the UI.
                _label = value;
            }
        }

        /// <summary>
        /// Children
        /// </summary>
        public Collection<TreeListDataItem> Children { get; private set; }

        /// <summary>
        /// True if there are no <see cref="Children"/>, false otherwise
        /// </summary>
        public bool IsLeaf { get { return Children.Count == 0; } }

        /// <summary>
        /// The data item object based on which this item was created
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// The depth of this tree item in the tree
        /// </summary>
        public int Depth { get; set; }
    }
}
