/*
 * Records which tables an element reads and which filters apply to it, as a list of schema items
 * with unique Ids. Items are found and replaced through the string indexer, which also sets each
 * item's Id and back-reference to this schema. Filter target changes arrive as "Table.Column"
 * strings, and the filter name is added to or removed from every item that reads that table.
 * GalleryElementSchema passes filter changes on to the gallery element that owns it.
 */
namespace Velrania.Runtime
{
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;
    using Velrania.Data;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;

    public class DashboardElementSchema
    {
        protected IGalleryElement galleryElement;

        public DashboardElementSchema()
        {
            this.Items = new Collection<DashboardElementSchemaItem>();
        }

        /// <summary>
        /// Null when the owner is not an IDashboardElement.
        /// </summary>
        public DashboardDataProvider DataProvider
        {
            get 
            {
                if (this.Owner is IDashboardElement)
                {
                    return (this.Owner as IDashboardElement).DataProvider;
                }
                return null;
            }
        }

        public Object Owner
        {
            get;
            set;
        }

        public Collection<DashboardElementSchemaItem> Items
        {
            get;
            private set;
        }

        internal void Disconnect()
        {
            this.Items.Clear();
            this.Owner = null;
        }
        
        public DashboardElementSchemaItem this[String itemName]
        {
            get
            {
                for (int i = 0; i < this.Items.Count; i++)
                {
                    if (this.Items[i].Id == itemName)
                    {
                        return this.Items[i];
                    }
                }
                return null;
            }

            // The key overrides the item's own Id. Example: assigning an item whose Id is "X" to
            // schema["Y"] changes its Id to "Y". A match replaces the existing item in place;
            // otherwise the item is appended.
            set
            {                
                value.Id = itemName;
                value.Schema = this;

                for (int i = 0; i < this.Items.Count; i++)
                {
                    if (this.Items[i].Id == itemName)
                    {
                        this.Items[i] = value;
                        return;
                    }
                }
                this.Items.Add(value);
            }
        }

        /// <summary>
        /// Throws for a null or empty Id; otherwise the item is stored under its own Id through the
        /// indexer.
        /// </summary>
        public void Add(DashboardElementSchemaItem item)
        {
            if (String.IsNullOrEmpty(item.Id))
            {
                throw new Exception("Cannot add item to the schema because item.Id is not defined");
            }
            this[item.Id] = item;
        }

        // Returns the item before this item in its series
        internal DashboardElementSchemaItem GetLeadingItem(DashboardElementSchemaItem item)
        {
            // An item that shares its table looks back to the nearest earlier item that does not.
            // Example: with items [A, B, C], where B and C share and A does not, C's leading item
            // is A. If the item is not in Items, the last non-sharing item is returned.
            if (!item.SharesTableWithLeadingItem)
            {
                return null;
            }

            DashboardElementSchemaItem leadingItem = null;

            for (int i=0; i<this.Items.Count; i++)
            {
                if (this.Items[i] == item)
                {
                    return leadingItem;
                }

                if (!this.Items[i].SharesTableWithLeadingItem)
                {
                    leadingItem = this.Items[i];
                }
            }

            return leadingItem;
        }

        /// <summary>
        /// Does nothing in the base schema; GalleryElementSchema overrides it.
        /// </summary>
        public virtual void NotifyFiltersChanged(DashboardElementSchemaItem schemaItem)
        {
            
        }

        // This is called when a target is removed from the schema of a GE. These updates must be reflected to the AppliedFilterNames property of the schema items
        internal void NotifyFilterTargetRemoved(String filterName, String targetTableColumn)
        {
            // Only the table part is compared, so every item reading that table loses the filter
            // name, whichever column was targeted.
            string[] split = targetTableColumn.Split('.');

            foreach (DashboardElementSchemaItem item in this.Items)
            {
                if (item.TableName == split[0])
                {
                    item.RemoveAppliedFilterName(filterName);
                }
            }
        }

        // This is called when a target is added to the schema of a GE. These updates must be reflected to the AppliedFilterNames property of the schema items
        internal void NotifyFilterTargetAdded(String filterName, String targetTableColumn)
        {
            if (this.Owner is IFilterElement)
            {
                // Filter elements NEVER have a filter applied to them. That is, adding a target tableColumn
                // to a filter does NOT result in that filter being applied automatically to it. That is just not how filter-target pair works
                return;
            }

            string[] split = targetTableColumn.Split('.');

            foreach (DashboardElementSchemaItem item in this.Items)
            {
                if (item.TableName == split[0])
                {
                    item.AddAppliedFilterName(filterName);
                }
            }
        }

        /// <summary>
        /// Applies every filter that is applicable to each item.
        /// </summary>
        internal void SetInitialDefaultFilters()
        {
            foreach (DashboardElementSchemaItem item in this.Items)
            {
                foreach (String filterName in item.ApplicableFilterNames)
                {
                    item.AddAppliedFilterName(filterName);
                }
            }
        }

        /// <summary>
        /// Items are indented four spaces further than the owner line, and trailing "\n" then "\r"
        /// characters are trimmed, so the result ends without a line break.
        /// </summary>
        public String Details(String indent)
        {
            String newline = "\r\n";
            String details = indent + this.OwnerString() + newline;

            foreach (DashboardElementSchemaItem schemaItem in this.Items)
            {
                details += schemaItem.Details(indent + "    ") + newline;
            }

            // trim all trailing new-lines and line feeds
            return details.TrimEnd('\n').TrimEnd('\r');
        }

        /// <summary>
        /// Output is the owner's hash code in brackets followed by its Name, or "???" when the
        /// owner is not a FrameworkElement.
        /// </summary>
        internal String OwnerString()
        {
            String os;
            
            if (this.Owner is FrameworkElement)
            {
                os = "[" + this.Owner.GetHashCode() + "] " + (this.Owner as FrameworkElement).Name;
                if (os==null) os="(no-name GE)";
            }
            else
            {
                os = "???";
            }

            return os;
        }
    }

    public class GalleryElementSchema : DashboardElementSchema
    {
        public GalleryElementSchema()
            : base()
        {
        }

        public IGalleryElement GalleryElement
        {
            get
            {
                return this.Owner as IGalleryElement;
            }

            set
            {
                this.Owner = value;
            }
        }

        /// <summary>
        /// Does nothing when the owner is not an IGalleryElement.
        /// </summary>
        public override void NotifyFiltersChanged(DashboardElementSchemaItem schemaItem)
        {
            if (this.GalleryElement != null)
            {
                this.GalleryElement.ProcessFiltersChange(schemaItem);
            }
        }
    }
}
