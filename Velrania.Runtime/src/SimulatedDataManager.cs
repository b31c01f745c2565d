/*
 * Creates, caches and trims the simulated sample tables and decides from the dashboard's elements
 * which of their columns are needed. NotifyElementAdded and GetReducedTables both pass elements
 * through RegisterRequiredFields, which builds a dictionary from table name to required column
 * names. IncorporateRequiredFields then puts full tables into the data provider, while
 * ReduceSimulatedData swaps them for views that hold only the listed columns. The full tables and
 * reduced views sit in static caches shared by every manager instance. Before reduction, implied
 * filtering links filter elements to other elements, and each link is applied only once per
 * instance.
 */
namespace Velrania.Runtime
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Windows;
	using ComponentArt.Win.DataVisualization.Data;
	using Velrania.Data;
	using Newtonsoft.Json;

	/// <summary>
	/// Handles everything related to simulated data
	/// </summary>
	public class SimulatedDataManager
	{
		public const string simulatedMainTableName = "SimulatedTable";
		public const string simulatedHierarchyTable = "SimulatedFilterTable";
		public const string simulatedTreeMapTableName = "SimulatedTreeMapTable";
		public const string simulatedGeographyTable = "SimulatedGeographyTable";
		public const string simulatedChartGridTable = "SimulatedChartDataGridTable";
		/// <summary>
		/// One full table per name, created on first request by GetSimulatedTable and kept for the
		/// life of the process.
		/// </summary>
		static Dictionary<string, GenericTable> fullTables = new Dictionary<string, GenericTable>();
		/// <summary>
		/// Keyed as "TableName:Field1,Field2", so the same fields in a different order make a
		/// separate entry; only the main table's field order is normalized, by ReorderFields.
		/// </summary>
		static Dictionary<string, GenericTable> reducedTables = new Dictionary<string, GenericTable>();
		/// <summary>
		/// Taken for every read and write of fullTables and reducedTables.
		/// </summary>
		static object thisLock = new object();
		public static string filterKeyName = "FilterKey";

		/// <summary>
		/// All the simulated table names
		/// </summary>
		static string[] allTableNames = new string[]
		{
			simulatedMainTableName, simulatedHierarchyTable, simulatedTreeMapTableName, simulatedGeographyTable, simulatedChartGridTable
		};

		/// <summary>
		/// All the table-column combos that can have an implicit filter
		/// </summary>
		public static string[] filterSchemas = new string[]
			{ simulatedHierarchyTable + ":" + simulatedMainTableName + "." + SimulatedDataManager.filterKeyName,
		    simulatedHierarchyTable + ":" + simulatedTreeMapTableName + "." + SimulatedDataManager.filterKeyName,
		    simulatedHierarchyTable + ":" + simulatedChartGridTable + ".Category" };

		/// <summary>
		/// The provider whose table set is read, added to and replaced by this manager.
		/// </summary>
		DashboardDataProvider dataProvider;
		/// <summary>
		/// Rebuilt from scratch on every GetReducedTables call.
		/// </summary>
		Dictionary<string, Collection<string>> requiredSimulatedColumns;
		/// <summary>
		/// When the main table needs any one-digit metric such as Metric3, all five metric names
		/// below are registered instead, through GetExtendedFieldlist.
		/// </summary>
		string[] metricExtendedList = new string[] { "Metric1", "Metric2", "Metric3", "Metric4", "Metric5" };
		string[] comparisonExtendedList = new string[] { "Comparison1", "Comparison2", "Comparison3", "Comparison4", "Comparison5" };

		/// <summary>
		/// One filter-to-target link already applied by implied filtering, identified by the filter
		/// element name, the target element name and the target schema item id.
		/// </summary>
		struct ImpliedFiltering
		{
			public string FilterControl;
			public string TargetControl;
			public string TargetItem;
		}

		/// <summary>
		/// This class never clears it, so a link applied once is never applied again by this
		/// instance.
		/// </summary>
		Collection<ImpliedFiltering> onceSetFilterSettings = new Collection<ImpliedFiltering>();

		public SimulatedDataManager(DashboardDataProvider dataProvider)
		{
			this.dataProvider = dataProvider;
		}


		#region changes in the dashboard

		/// <summary>
		/// Registers fields for the single new element and adds the full tables it touches; no
		/// column reduction happens here.
		/// </summary>
		internal void NotifyElementAdded(IGalleryElement element)
		{
			// find out if the new element introduces a need for some simulated table fields
			Dictionary<string, Collection<string>> newRequiredFields = null;
			// Passed by ref because RegisterSimple creates the dictionary on the first field; it
			// stays null if the element uses no simulated column.
			RegisterRequiredFields(element, ref  newRequiredFields);
			IncorporateRequiredFields(newRequiredFields);
		}

		internal void NotifyElementRemoved(IGalleryElement element)
		{
			//nothing to do
		}

		#endregion

		#region manage table set

		/// <summary>
		/// Remove simulated table
		/// </summary>
		public static void RemoveSimulatedTable(string tableName)
		{
			lock (thisLock)
			{
				// Besides the full table, every reduced view built from it is dropped, because those
				// keys all begin with "tableName:".
				fullTables.Remove(tableName);
				// ToList runs the lazy Where before the Clear below; without it the filter would read
				// a dictionary that is already empty.
				var filteredTables = reducedTables.Where((rt) => { return !rt.Key.StartsWith(tableName + ":"); }).ToList();
				reducedTables.Clear();
				foreach (var ft in filteredTables)
				{
					reducedTables.Add(ft.Key, ft.Value);
				}
			}
		}

		/// <summary>
		/// Used by Dashboard to dehydrate simulated tables
		/// </summary>
		public static string GetFullSimulatedTablesJSON()
		{
			var allTables = new Collection<GenericTable>();
			// The last three names are extra ids that GetSimulatedTable serves with
			// SimulatedGeographyTable instances, so serializing creates and caches all eight
			// tables.
			string[] tableNames = new string[]
			{ simulatedMainTableName, simulatedHierarchyTable, simulatedTreeMapTableName, simulatedChartGridTable,
				simulatedGeographyTable, "SimulatedUnitedStatesTable", "SimulatedRegionsTable", "SimulatedCountriesTable"};
			foreach (var tn in tableNames)
			{
				allTables.Add(SimulatedDataManager.GetSimulatedTable(tn));
			}

			// The tables become a serializable list first, and Json.NET then turns that list into
			// one string.
			var tableDictionaryList = GenericTable.SerializeToJson(allTables);
			var json = JsonConvert.SerializeObject(tableDictionaryList);

			return json;
		}

		/// <summary>
		/// CHecks that a table exists with this name and returns the table
		/// </summary>
		public static GenericTable GetSimulatedTable(string tableName)
		{
			GenericTable table = null;
			// Checked and created under the lock, so only one thread creates a missing table.
			lock (thisLock)
			{
				{
					if (!fullTables.TryGetValue(tableName, out table))
					{
						if (tableName == simulatedMainTableName)
						{
							table = new SimulatedMainTable() { Id = tableName };
						}
						else if (tableName == simulatedHierarchyTable)
						{
							table = new SimulatedHierarchyTable() { Id = tableName };
						}
						else if (tableName == simulatedTreeMapTableName)
						{
							// The tree map table gets its Id inside CreateTreeMapSimulatedTable.
							table = CreateTreeMapSimulatedTable();
						}
						else if (tableName == simulatedGeographyTable || 
							tableName == "SimulatedUnitedStatesTable" || 
							tableName == "SimulatedRegionsTable" ||
							tableName == "SimulatedCountriesTable")
						{
							// These four names share one class but each gets its own instance,
							// cached under its own name.
							table = new SimulatedGeographyTable() { Id = tableName };
						}
						else if (tableName == simulatedChartGridTable)
						{
							table = new SimulatedChartGridTable() { Id = tableName };
						}
						else
						{
							// Nothing is cached for an unknown name, so each later request throws
							// again.
							throw new Exception("Data table '" + tableName + "' does not exist.");
						}
						fullTables[tableName] = table;
					}
				}
			}
			return table;
		}

		/// <summary>
		/// Create a simulated table reduced to the treemap required columns
		/// </summary>
		static GenericTable CreateTreeMapSimulatedTable()
		{
			// Wraps its own SimulatedMainTable instance, not the cached main table, in a view that
			// keeps four columns.
			var simTable = new SimulatedMainTable();
			var table = new GenericTableReduced(simTable, new string[]
				{
					"Category", "FilterKey", "Metric1", "Comparison1" 
				});
			table.Id = simulatedTreeMapTableName;
			return table;
		}

		/// <summary>
		/// Select only the interesting columns and remove nulls from top
		/// </summary>
		public static GenericTable GetSimulatedTableReduced(string tableName, IList<string> fields)
		{
			// Hierarchy tables are built anew on every call and never cached; requesting
			// ParentItemKey is what picks the hierarchical form.
			if (tableName == simulatedHierarchyTable)
			{
				if (fields.Contains("ParentItemKey"))
				{
					return new SimulatedHierarchyTable(true) { Id = simulatedHierarchyTable };
				}
				else
				{
					return new SimulatedHierarchyTable(false) { Id = simulatedHierarchyTable };
				}
			}
			else if (tableName == simulatedChartGridTable)
			{
				// Chart grid and tree map tables come back whole from the full cache, whatever
				// fields were asked for.
				return GetSimulatedTable(tableName);
			}
			else if (tableName == simulatedTreeMapTableName)
			{
				return GetSimulatedTable(tableName);
			}
			else if (tableName == simulatedMainTableName)
			{
				// sort the fields alphabetically, with date, category and filter first
				// this is to optimize the cacheness of the time nav data (should be better)
				fields = ReorderFields(fields);
			}

			// Example: for the main table, fields Metric1 and Date are reordered to Date, Metric1
			// and give the key "SimulatedTable:Date,Metric1".
			string keyPart = tableName + ":";
			foreach (var field in fields)
			{
				keyPart += field + ",";
			}
			keyPart = keyPart.TrimEnd(new char[] { ',' });
			GenericTable reducedTable = null;
			lock (thisLock)
			{
				if (reducedTables.TryGetValue(keyPart, out reducedTable))
				{
					return reducedTable;
				}

				// create a reduced table
				reducedTable = new GenericTableReduced(GetSimulatedTable(tableName), fields);
				// Gets the plain table name, so in the provider the view takes the place of the full
				// table.
				reducedTable.Id = tableName;
				reducedTables[keyPart] = reducedTable;
				return reducedTable;
			}
		}

		/// <summary>
		/// Groups fields by the prefixes Date, Cat, Filt, Metr, Comp in that order, keeps input
		/// order inside each group and puts the rest at the end. Example: Metric2, Category, X,
		/// Date gives Date, Category, Metric2, X.
		/// </summary>
		static IList<string> ReorderFields(IList<string> fields)
		{
			var newCollection = new Collection<string>();
			foreach (string prefix in new string[] { "Date", "Cat", "Filt", "Metr", "Comp" })
			{
				foreach (var field in fields)
				{
					if (field.StartsWith(prefix))
						newCollection.Add(field);
				}
			}
			// The Contains check keeps fields already placed by a prefix from being added a second
			// time.
			foreach (var field in fields)
			{
				if (!newCollection.Contains(field))
					newCollection.Add(field);
			}
			return newCollection;
		}

		/// <summary>
		/// Finds out, from a given element, which simulated table columns it would use
		/// </summary>
		internal void RegisterRequiredFields(IGalleryElement element, ref Dictionary<string, Collection<string>> requiredSimulatedColumns)
		{
			IList<string> simFields = null;
			if (element is ICanProvideRequiredSimulatedFields)
			{
				// it knows exactly what's needed
				simFields = ((element as ICanProvideRequiredSimulatedFields)).GetRequiredSimulatedFields(dataProvider.DefaultTimeNavGE != null, false);
				if (simFields != null)
				{
					foreach (var field in simFields)
					{
						// Each entry must have the form "Table.Column"; parts[1] is read without
						// checking.
						var parts = field.Split('.');
						RegisterRequiredField(ref requiredSimulatedColumns, parts[0], parts[1]);
					}
				}
				// For these elements the schema items and the filter key below are not examined.
				return;
			}

			// field requirements hardcoded by the element
			if (element.GetType().Name == "NavigationGrid" && element.Schema["DataKeys"] != null)
			{
				var dkey = element.Schema["DataKeys"];
				if (dkey.TableName == SimulatedDataManager.simulatedMainTableName)
				{
					RegisterRequiredField(ref requiredSimulatedColumns, SimulatedDataManager.simulatedMainTableName, "Metric1");
					RegisterRequiredField(ref requiredSimulatedColumns, SimulatedDataManager.simulatedMainTableName, "Metric2");
					RegisterRequiredField(ref requiredSimulatedColumns, SimulatedDataManager.simulatedMainTableName, "Comparison1");
					RegisterRequiredField(ref requiredSimulatedColumns, SimulatedDataManager.simulatedMainTableName, "Comparison2");
				}
			}

			// base on the schema, find out the fields used
			foreach (var item in element.Schema.Items)
			{
				// visible user choice
				if (item != null && item.IsDesignerVisible && !string.IsNullOrEmpty(item.Input))
				{
					string[] inputNames = UtilsExt.TableAndColumnNames(item.Input);

					bool hasSimulatedTable = false;
					foreach (var input in inputNames)
					{
						string[] parts = input.Split('.');
						// Anything after a '|' in the table part is dropped before the name is
						// matched.
						string tableName = parts[0].Split('|')[0];

						// does it belong to a simulation ?
						if (this.IsSimulatedTableName(tableName))
						{
							if (tableName == SimulatedDataManager.simulatedMainTableName)
							{
								hasSimulatedTable = true;
							}
							GenericTable dataTable = dataProvider.GetGenericTable(tableName);
							// When the provider does not hold the table yet, or the input names no
							// column, "*" is registered, which takes every column.
							if (dataTable == null || parts.Length < 2)
							{
								RegisterRequiredField(ref requiredSimulatedColumns, tableName, "*");
							}
							else
							{
								RegisterRequiredField(ref requiredSimulatedColumns, tableName, parts[1]);
							}
						}
					}
					// A date is registered only when one of this item's inputs used the main
					// table.
					if (item.UsesDateCoordinate || item.UsesDefaultTimeNavFilter)
					{
						if (hasSimulatedTable)
						{
							RegisterRequiredField(ref requiredSimulatedColumns, SimulatedDataManager.simulatedMainTableName, "Date");
						}
					}
				}
			}

			// the FilterKey column
			if (element is IFilterElement)
			{
				// For filter elements, FilterKey is registered on each of the main and tree map
				// tables that the provider holds and that the filter lists as "Table.FilterKey".
				foreach (string ds in new string[] { simulatedMainTableName, simulatedTreeMapTableName })
				{
					if (dataProvider.ContainsGenericTable(ds))
					{
						var filterElement = element as IFilterElement;
						var filterString = ds + "." + filterKeyName;
						if (filterElement.FilteredTableColumnNames.Contains(filterString))
						{
							RegisterRequiredField(ref requiredSimulatedColumns, ds, filterKeyName);
						}
					}
				}
			}
		}

		//-------------------------------------------
		void RegisterRequiredField(ref Dictionary<string, Collection<string>> requiredSimulatedColumns, string tableName, string column)
		{
			// "*" is replaced by every column of the full table, each registered through this same
			// method so the expansions below still apply.
			if (column == "*")
			{
				// join between columns forbidden, register all columns
				GenericTable dataTable = GetSimulatedTable(tableName);
				foreach (var tableColumn in dataTable.Columns)
				{
					RegisterRequiredField(ref requiredSimulatedColumns, tableName, tableColumn.Name);
				}
				return;
			}
			// FilterKey on either the main or the tree map table also registers it on the other
			// one, when the provider holds it. RegisterSimple is used for that so the two tables
			// do not call each other without end.
			if (column == SimulatedDataManager.filterKeyName)
			{
				//  chain link with other columns
				if (tableName != SimulatedDataManager.simulatedMainTableName && dataProvider.ContainsGenericTable(SimulatedDataManager.simulatedMainTableName))
				{
					RegisterSimple(ref requiredSimulatedColumns, SimulatedDataManager.simulatedMainTableName, SimulatedDataManager.filterKeyName);
				}
				if (tableName != SimulatedDataManager.simulatedTreeMapTableName && dataProvider.ContainsGenericTable(SimulatedDataManager.simulatedTreeMapTableName))
				{
					RegisterSimple(ref requiredSimulatedColumns, SimulatedDataManager.simulatedTreeMapTableName, SimulatedDataManager.filterKeyName);
				}
			}

			// After the filter-key chaining, the column itself is still registered here.
			string[] fieldList = GetExtendedFieldlist(tableName, column);
			foreach (var simField in fieldList)
			{
				RegisterSimple(ref requiredSimulatedColumns, tableName, simField);
			}

		}

		/// <summary>
		/// Creates the dictionary and the per-table list when needed and adds each column only
		/// once. Insertion order is kept, and for tables other than the main one that order becomes
		/// the reduced view's key.
		/// </summary>
		void RegisterSimple(ref Dictionary<string, Collection<string>> requiredSimulatedColumns, string tableName, string column)
		{
			if (requiredSimulatedColumns == null)
			{
				requiredSimulatedColumns = new Dictionary<string, Collection<string>>();
			}
			Collection<string> registeredFields = null;
			if (!requiredSimulatedColumns.TryGetValue(tableName, out registeredFields))
			{
				registeredFields = new Collection<string>();
				registeredFields.Add(column);
				requiredSimulatedColumns[tableName] = registeredFields;
			}
			else
			{
				if (!registeredFields.Contains(column))
				{
					registeredFields.Add(column);
				}
			}
		}

		/// <summary>
		/// Only for the main table: "Metric" plus one character (7 chars, e.g. Metric2) gives all
		/// five metrics, and "Comparison" plus one character (11 chars) gives all five comparisons.
		/// Metric12 has 8 characters and comes back alone.
		/// </summary>
		string[] GetExtendedFieldlist(string tableName, string field)
		{
			if (tableName == SimulatedDataManager.simulatedMainTableName)
			{
				if (field.StartsWith("Metric") && field.Length == 7)
				return metricExtendedList;
				if (field.StartsWith("Comparison") && field.Length == 11)
				return comparisonExtendedList;
			}
			return new string[] { field };
		}

		//---------------------------------------------
		void IncorporateRequiredFields(Dictionary<string, Collection<string>> requiredSimulatedColumns)
		{
			// Null means no simulated column was registered.
			if (requiredSimulatedColumns == null)
				return;
			foreach (var tableName in requiredSimulatedColumns.Keys)
			{
				// Full tables are added here; they are replaced by reduced views only when
				// ReduceSimulatedData runs.
				dataProvider.AddOrReplaceGenericTable(GetSimulatedTable(tableName));
			}
		}

		/// <summary>
		/// Only the five names in allTableNames count, so the three extra geography names are not
		/// treated as simulated.
		/// </summary>
		bool IsSimulatedTableName(string tableName)
		{
			foreach (var n in SimulatedDataManager.allTableNames)
			{
				if (n == tableName)
					return true;
			}
			return false;
		}

		#endregion

		#region exposed names

		/// <summary>
		/// Simulated table name (used by DashboardDataProvider)
		/// </summary>
		public string SimulatedTableName
		{
			get { return SimulatedDataManager.simulatedMainTableName; }
		}

		/// <summary>
		/// This is the name of the table we use for target or other comparison values
		/// </summary>
		string SimulatedComparisonTableName
		{
			// Comparison and category values are read from the main table, so these properties
			// give the same name as SimulatedTableName.
			get { return SimulatedDataManager.simulatedMainTableName; }
		}
		string SimulatedCategoryTable
		{
			get { return SimulatedDataManager.simulatedMainTableName; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedTimeTableValue
		{
			get { return this.SimulatedTableName + ".Metric1"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedTimeComparisonTableValue
		{
			get { return this.SimulatedComparisonTableName + ".Comparison1"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedTimeComparison2TableValue
		{
			get { return this.SimulatedComparisonTableName + ".Comparison2"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedTimeTableFilterKeyValue
		{
			get { return this.SimulatedTableName + "." + SimulatedDataManager.filterKeyName; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedTimeTableCategoryValue
		{
			get { return this.SimulatedTableName + ".Category"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableSales
		{
			get { return this.SimulatedTableName + ".Metric1"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableSales2
		{
			get { return this.SimulatedTableName + ".Metric2"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableTarget
		{
			get { return this.SimulatedComparisonTableName + ".Comparison1"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableTarget2
		{
			get { return this.SimulatedComparisonTableName + ".Comparison2"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableRegion
		{
			get { return this.SimulatedCategoryTable + ".Category"; }
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableSalesComposite
		{
			get
			{
				// Yields a comma-separated list of the five metric columns, in the "Table.Column"
				// form that schema inputs use.
				return this.SimulatedCategoryTable + ".Metric1," + this.SimulatedCategoryTable + ".Metric2," +
					this.SimulatedCategoryTable + ".Metric3," + this.SimulatedCategoryTable + ".Metric4," + this.SimulatedCategoryTable + ".Metric5";
			}
		}

		/// <summary>
		/// used by tests
		/// </summary>
		public string SimulatedCategoryTableTargetsComposite
		{
			get
			{
				return this.SimulatedCategoryTable + ".Comparison1," + this.SimulatedCategoryTable + ".Comparison2," +
					this.SimulatedCategoryTable + ".Comparison3," + this.SimulatedCategoryTable + ".Comparison4," + this.SimulatedCategoryTable + ".Comparison5";
			}
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedTreeMapTableMetric
		{
			get { return "SimulatedTreeMapTable.Metric1"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedTreeMapTableTarget
		{
			get { return "SimulatedTreeMapTable.Comparison1"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedTreeMapCategory
		{
			get { return "SimulatedTreeMapTable.Category"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedTreeMapFilterKey
		{
			get { return "SimulatedTreeMapTable.FilterKey"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		string SimulatedHierarchyTable
		{
			get { return SimulatedDataManager.simulatedHierarchyTable; }
		}

		/// <summary>
		/// used by tests for geography
		/// </summary>
		string SimulatedGeographyTable
		{
			get { return SimulatedDataManager.simulatedGeographyTable; }
		}

		/// <summary>
		/// used by tests for ChartGrid
		/// </summary>
		string SimulatedChartGridTable
		{
			get { return SimulatedDataManager.simulatedChartGridTable; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedHierarchyTableItemKey
		{
			get { return this.SimulatedHierarchyTable + ".ItemKey"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedHierarchyTableParentItemKey
		{
			get { return this.SimulatedHierarchyTable + ".ParentItemKey"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedHierarchyTableLabel
		{
			get { return this.SimulatedHierarchyTable + ".ItemLabel"; }
		}

		/// <summary>
		/// used by tests for treemap
		/// </summary>
		public string SimulatedHierarchyTableValue
		{
			get { return this.SimulatedHierarchyTable + ".ItemValue"; }
		}

		/// <summary>
		/// used by tests for geography
		/// </summary>
		public string SimulatedGeographyTableMapKey
		{
			get { return this.SimulatedGeographyTable + ".MapKey"; }
		}

		/// <summary>
		/// used by tests for geography
		/// </summary>
		public string SimulatedGeographyTableValue
		{
			get { return this.SimulatedGeographyTable + ".Metric"; }
		}

		/// <summary>
		/// used by tests for geography
		/// </summary>
		public string SimulatedGeographyTableTarget
		{
			get { return this.SimulatedGeographyTable + ".Comparison"; }
		}

		/// <summary>
		/// used by tests for ChartGrid
		/// </summary>
		public string SimulatedChartGridTableName
		{
			get { return this.SimulatedChartGridTable; }
		}

		#endregion

		#region data reduction

		/// <summary>
		/// This reduces the full simulated tables to views reduced to the needed columns
		/// and sets them into the dashboard tables
		/// </summary>
		internal void ReduceSimulatedData()
		{
			DateTime start = DateTime.Now;

			var reducedTables = GetReducedTables();

			foreach (var pair in reducedTables)
			{
				// Only tables the provider already holds are touched, and the chart grid table is
				// never swapped.
				if (pair.Key != SimulatedDataManager.simulatedChartGridTable && dataProvider.ContainsGenericTable(pair.Key))
				{
					// remove the current prefectly valid element
					GenericTable prevTable = dataProvider.GetGenericTable(pair.Key);
					// The old table is removed first because the view carries the same Id. When no
					// element needs the table the value is null and the table stays removed.
					dataProvider.GenericTables.Remove(prevTable);

					// replace the element with either a view or another
					if (pair.Value != null)
					{
						dataProvider.AddGenericTable(pair.Value);
					}
				}
			}
		}

		internal Dictionary<string, GenericTable> GetReducedTables()
		{
			requiredSimulatedColumns = new Dictionary<string, Collection<string>>();
			// get the needed tables directly
			foreach (var element in dataProvider.Dashboard.AllElements)
			{
				RegisterRequiredFields(element, ref requiredSimulatedColumns);

			}
			// Implied filtering is skipped while the provider is deserializing, so no links are
			// added during loading.
			if (!dataProvider.Deserializing)
			{
				BuildImpliedFiltering(ref requiredSimulatedColumns);
			}

			return GetReducedTables(requiredSimulatedColumns);
		}

		Dictionary<string, GenericTable> GetReducedTables(Dictionary<string, Collection<string>> requiredSimulatedColumns)
		{
			Dictionary<string, GenericTable> tables = new Dictionary<string, GenericTable>();

			// fill with nulls
			foreach (var tableName in SimulatedDataManager.allTableNames)
			{
				// no need for the main table (deleted if unused)
				tables[tableName] = null;
			}
				
			if (requiredSimulatedColumns != null && requiredSimulatedColumns.Count > 0)
			{
				foreach (var pair in requiredSimulatedColumns)
				{
					// A registered table replaces its null with a view that holds just its
					// registered columns.
					tables[pair.Key] = GetSimulatedTableReduced(pair.Key, pair.Value);
				}
			}
			return tables;
		}

		GenericTable ReduceHierarchyTable(GenericTable sourceTable, Collection<string> fields)
		{
			// find out if we'll need to use hiearchy
			if (fields.Contains("ParentItemKey"))
			{
				return sourceTable;
			}
			else
			{
				return new SimulatedHierarchyTable(false) { Id = simulatedHierarchyTable };
			}
		}

		#endregion

		#region implied filtering

		/// <summary>
		/// Some control were forgotten to be connected to a control so, in order to
		/// provide a more altruistic and user-friendly rendering of the simulated data,
		/// add implied filtering to elements that are not connected to the correct filters.
		/// For example, a height filter that filters the height prmary key table for an element that uses another
		/// column in the same table is considered as dysfunctionnal.
		/// </summary>
		void BuildImpliedFiltering(ref Dictionary<string, Collection<string>> requiredSimulatedColumns)
		{
			BuildImpliedTimeFiltering(ref requiredSimulatedColumns);

			foreach (var filterSchema in SimulatedDataManager.filterSchemas)
			{
				// Each entry reads "FilterTable:DataTable.Column"; only the table part after the
				// colon is used, and the column registered below is always FilterKey.
				var split = filterSchema.Split(':');
				string filterTableName = split[0];
				string dataTableName = split[1].Split('.')[0];
				// Links are made only when the provider holds both the filter table and the data
				// table.
				if (dataProvider.ContainsGenericTable(filterTableName) && dataProvider.ContainsGenericTable(dataTableName))
				{
					foreach (var ge in dataProvider.Dashboard.AllElements)
					{
						var filterElement = ge as IFilterElement;
						if (filterElement != null)
						{
							var filterElementName = (filterElement as FrameworkElement).Name;

							// find flter on the table, this filter will be the scope for the filtered control
							bool foundFilterTable = false;
							foreach (var filterElementSchemaItem in ge.Schema.Items)
							{
								// Only the first table named in each input is compared with the
								// filter table.
								if (filterElementSchemaItem.Input != null && UtilsExt.TableNames(filterElementSchemaItem.Input)[0] == filterTableName)
								{
									foundFilterTable = true;
									break;
								}
							}
							if (foundFilterTable)
							{
								// FilterKey is registered on the data table, and
								// RegisterRequiredField also chains it to the other filter-key
								// table.
								RegisterRequiredField(ref requiredSimulatedColumns, dataTableName, SimulatedDataManager.filterKeyName);
								// try all controls to find the one that is not explicity linked to dataTable
								foreach (var geTarget in dataProvider.Dashboard.AllElements)
								{
									// Every other element is a target, and every one of its schema
									// items gets the filter, whether or not the item reads the
									// data table.
									if (geTarget != ge)
									{
										// A pair is skipped only when both elements were
										// deserialized.
										if (!geTarget.IsDeserialized || !ge.IsDeserialized)
										{

											// otherwise, these linkages are aleady done
											var targetElementName = (geTarget as FrameworkElement).Name;
											foreach (var elementSchemaItem in geTarget.Schema.Items)
											{
												// The record keeps a link from being applied twice.
												// A filter name removed from an item later is not
												// added back by this instance.
												if (!this.IsOnceSet(filterElementName, targetElementName, elementSchemaItem.Id))
												{
													this.onceSetFilterSettings.Add(new ImpliedFiltering() { FilterControl = filterElementName, TargetControl = targetElementName, TargetItem = elementSchemaItem.Id });
													elementSchemaItem.AddAppliedFilterName(filterElementName);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		Collection<string> CopyAndAdd(Collection<string> collection, string newMember)
		{
			// make a copy
			var newCollection = new Collection<string>();
			foreach (var m in collection)
			{
				newCollection.Add(m);
			}
			// add
			newCollection.Add(newMember);

			return newCollection;
		}

		/// <summary>
		/// A linear scan that matches on all three fields at once.
		/// </summary>
		bool IsOnceSet(string filterName, string targetGEName, string itemId)
		{
			foreach (var ifs in this.onceSetFilterSettings)
			{
				if (ifs.FilterControl == filterName && ifs.TargetControl == targetGEName && ifs.TargetItem == itemId)
					return true;
			}
			return false;
		}

		void BuildImpliedTimeFiltering(ref Dictionary<string, Collection<string>> registeredFields)
		{
		}

		#endregion

	}
}
