/*
 * Supplies a fixed table of twelve items under three groups, either as a parent–child hierarchy or
 * as a flat list, and every item carries the same value. The constructor chooses the shape once.
 * Both shapes use the same item keys and labels, and both mark the table as simulated.
 */
using ComponentArt.Win.DataVisualization.Data;
using System.Collections.ObjectModel;

namespace Velrania.Data
{
	public class SimulatedHierarchyTable : GenericTableFromIEnumerable,ISelfPopulatingGenericTable
	{
		public SimulatedHierarchyTable():this(true)
		{
		}

		/// <summary>
		/// True adds the three group rows and a ParentItemKey column; false builds only the twelve
		/// item rows, with no parent keys. The parameterless constructor passes true.
		/// </summary>
		public SimulatedHierarchyTable(bool includeParentKey)
		{
			if (includeParentKey)
			{
				Populate();
			}
			else
			{
				PopulateAsList();
			}
			Attributes["type"] = "Simulated";
		}

		/// <summary>
		/// Group rows have an empty ParentItemKey, which marks them as top-level rows, and leave
		/// ItemValue at its default of 0. Each item names its group as its parent. The item keys
		/// are the same strings as SimulationValues.FilterKeys.
		/// </summary>
		private void Populate()
		{
			Collection<HierarchyDataItem> items = new Collection<HierarchyDataItem>();
			items.Add(new HierarchyDataItem { ItemKey = "Group A", ParentItemKey = "", ItemLabel = "Simulated Group A" });
			items.Add(new HierarchyDataItem { ItemKey = "Group B", ParentItemKey = "", ItemLabel = "Simulated Group B" });
			items.Add(new HierarchyDataItem { ItemKey = "Group C", ParentItemKey = "", ItemLabel = "Simulated Group C" });
			items.Add(new HierarchyDataItem { ItemKey = "Item A1", ParentItemKey = "Group A", ItemLabel = "Simulated Item A1", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item A2", ParentItemKey = "Group A", ItemLabel = "Simulated Item A2", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item A3", ParentItemKey = "Group A", ItemLabel = "Simulated Item A3", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item A4", ParentItemKey = "Group A", ItemLabel = "Simulated Item A4", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item B1", ParentItemKey = "Group B", ItemLabel = "Simulated Item B1", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item B2", ParentItemKey = "Group B", ItemLabel = "Simulated Item B2", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item B3", ParentItemKey = "Group B", ItemLabel = "Simulated Item B3", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item B4", ParentItemKey = "Group B", ItemLabel = "Simulated Item B4", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item C1", ParentItemKey = "Group C", ItemLabel = "Simulated Item C1", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item C2", ParentItemKey = "Group C", ItemLabel = "Simulated Item C2", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item C3", ParentItemKey = "Group C", ItemLabel = "Simulated Item C3", ItemValue = 234011 });
			items.Add(new HierarchyDataItem { ItemKey = "Item C4", ParentItemKey = "Group C", ItemLabel = "Simulated Item C4", ItemValue = 234011 });

			base.CreateFrom(items);
		}

		/// <summary>
		/// Builds the same twelve items, with the same keys, labels and values as the hierarchy,
		/// but without group rows or parent keys.
		/// </summary>
		private void PopulateAsList()
		{
			Collection<ListDataItem> items = new Collection<ListDataItem>();
			items.Add(new ListDataItem { ItemKey = "Item A1", ItemLabel = "Simulated Item A1", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item A2", ItemLabel = "Simulated Item A2", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item A3", ItemLabel = "Simulated Item A3", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item A4", ItemLabel = "Simulated Item A4", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item B1", ItemLabel = "Simulated Item B1", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item B2", ItemLabel = "Simulated Item B2", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item B3", ItemLabel = "Simulated Item B3", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item B4", ItemLabel = "Simulated Item B4", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item C1", ItemLabel = "Simulated Item C1", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item C2", ItemLabel = "Simulated Item C2", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item C3", ItemLabel = "Simulated Item C3", ItemValue = 234011 });
			items.Add(new ListDataItem { ItemKey = "Item C4", ItemLabel = "Simulated Item C4", ItemValue = 234011 });

			base.CreateFrom(items);
		}
	}

	/// <summary>
	/// Row shape for the hierarchy form; an empty ParentItemKey marks a top-level row.
	/// </summary>
	internal class HierarchyDataItem
    {
		public string ItemKey { get; set; }
		public string ParentItemKey { get; set; }
		public string ItemLabel { get; set; }
		public double ItemValue { get; set; }
	}

	/// <summary>
	/// Row shape for the flat list form; it has no parent column.
	/// </summary>
	internal class ListDataItem
	{
		public string ItemKey { get; set; }
		public string ItemLabel { get; set; }
		public double ItemValue { get; set; }
	}
}
