/*
 * Keeps a dashboard's data tables, their parameterised sources and the computing engine that
 * evaluates them, and works out which filter elements apply to which tables and elements. Tables
 * are looked up by Id in GenericTables, and a name with neither a table nor a source gets a
 * simulated table from SimulatedDataManager, which is then stored so later lookups find it. Filter
 * relationships come from the "Table.Column" strings in each filter's FilteredTableColumnNames and
 * from the AppliedFilterNames of each element's schema items. The computing engine starts held and
 * is released only when WaitingForState turns false, or when the runtime mode leaves
 * DesignDataView outside deserialisation and state waiting. Serialize writes the used refreshable
 * tables and all sources, and Deserialize reads them back and registers the sources with the
 * engine.
 */
namespace Velrania.Runtime
{
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;
    using ComponentArt.Win.DataVisualization.TimeNavigator;
    using TimeRange = ComponentArt.Win.DataVisualization.Data.TimeRange;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Data;
    using Parts;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Xml;

    public class DashboardDataProvider : DependencyObject, IDisposable
    {
        /// <summary>
        /// Backing field shared by the TimeNavigator property and SetDefaultTimeNavigator; both
        /// write it directly.
        /// </summary>
        private TimeNavigator timeNavigator;
        
        private SimulatedDataManager simulatedDataManager;

        /// <summary>
        /// Keyed by GenericTableSource.TableName, so there is at most one source per table name and
        /// a later source with the same name replaces the earlier one.
        /// </summary>
        private Dictionary<string, GenericTableSource> genericTableSourceDictionary;
        
        private bool waitingForState;
        
        public string DefaultTimeNavSelectedTimeRangeId = "TimeNavSelectedTimeRange";
        
        public string DefaultTimeNavTimeUnitId = "TimeNavTimeUnit";
        
        public string DefaultTimeNavViewportId = "TimeNavViewport";

        /// <summary>
        /// When set, this element is put first in the applicable filters of every table that has a
        /// DateTimeColumn, whatever columns it targets.
        /// </summary>
        public FrameworkElement DefaultTimeNavGE;

        private object refreshContext;

        public DashboardDataProvider(VelraniaDashboard dashboard)
        {
            this.Dashboard = dashboard;
            this.GenericTables = new GenericTableCollection(this);

            this.genericTableSourceDictionary = new Dictionary<string, GenericTableSource>();

            this.ComputingEngine = new DashboardComputingEngine(this);
            // Evaluation is held from construction, so nothing is computed while tables, sources
            // and state are still being set up.
            this.ComputingEngine.HoldEvaluation = true;
            this.Initialize();
        }

        /// <summary>
        /// Skipped while the dashboard is deserialising, so that loaded AppliedFilterNames are not
        /// added to; removal below has no such check.
        /// </summary>
        private void OnFilterTargetAdded(string filterName, string targetTableColumn)
        {
            if (!this.Dashboard.Deserializing)
            {
                foreach (IGalleryElement ge in this.Dashboard.AllElements)
                {
                    ge.Schema.NotifyFilterTargetAdded(filterName, targetTableColumn);
                }
            }
        }

        private void OnFilterTargetRemoved(string filterName, string targetTableColumn)
        {
            foreach (IGalleryElement ge in this.Dashboard.AllElements)
            {
                ge.Schema.NotifyFilterTargetRemoved(filterName, targetTableColumn);
            }
        }

        internal void Initialize()
        {
            this.simulatedDataManager = new SimulatedDataManager(this);
        }

        public DashboardComputingEngine ComputingEngine
        {
            get;
            private set;
        }

        public GenericTableCollection GenericTables
        {
            get;
            private set;
        }

        public IEnumerable<GenericTableSource> GenericTableSources
        {
            get 
            {
                return this.genericTableSourceDictionary.Values;
            }
        }

        public VelraniaDashboard Dashboard
        {
            get;
            private set;
        }

        public Boolean Deserializing
        {
            get { return this.Dashboard.Deserializing; }
        }

        /// <summary>
        /// Turning this off also releases the engine's evaluation hold; turning it on does not set
        /// the hold itself.
        /// </summary>
        public Boolean WaitingForState
        {
            get
            {
                return this.waitingForState;
            }
            set
            {
                if (value != this.waitingForState)
                {
                    this.waitingForState = value;
                    if (!this.waitingForState)
                    {
                        this.ComputingEngine.HoldEvaluation = false;
                    }
                }
            }
        }

        internal void NotifyElementAdded(IGalleryElement element)
        {
            this.SimulatedDataManager.NotifyElementAdded(element);
        }

        /// <summary>
        /// Besides informing the simulation manager, this clears the default time navigator when
        /// the removed element is the one holding it, and drops the element's proxy part from the
        /// engine, which only GalleryElementBase elements have.
        /// </summary>
        internal void NotifyElementRemoved(IGalleryElement element)
        {
            this.SimulatedDataManager.NotifyElementRemoved(element);
            if (element == this.DefaultTimeNavGE)
            {
                this.DefaultTimeNavGE = null;
                this.TimeNavigator = null;
            }

            if (element is GalleryElementBase)
            {
                this.ComputingEngine.Remove((element as GalleryElementBase).ProxyPart);
            }
        }

        // Returns the list of Filter element names that are applicable to the specified table.
        // This includes all filter elements that use at least one column in this table.
        public Collection<String> GetApplicableFilterNames(GenericTable table)
        {
            // Names keep the order in which GetApplicableFilterElements finds them, so the default
            // time navigator comes first when present.
            return new Collection<String>(this.GetApplicableFilterElements(table).Select(o => o.Name).ToList());
        }

        // The objects returned by this function are the same as those in the results of the GetApplicableFilterElements() function for the tables that the GE depends on
        public Collection<IGalleryElement> GetAllAffectingFilters(IGalleryElement GE)
        {
            Collection<IGalleryElement> filters = new Collection<IGalleryElement>();

            PopulateAllAffectingFilters(GE, ref filters);

            return filters;
        }

        /// <summary>
        /// Depth-first walk; the check against filters already collected is what stops cycles.
        /// Example: an element applies B, B applies A, A applies B: B is added and walked, A is
        /// added and walked, and B is then skipped as already present. Only the first element whose
        /// Name matches a filter name is followed.
        /// </summary>
        private void PopulateAllAffectingFilters(IGalleryElement GE, ref Collection<IGalleryElement> filters)
        {
            // iterate through all schema items of the GE
            // Iterate throuh all applied filters
            // For each filter id, find the GE element that has the same name. For each one found, recursively call PopulateAllAffectingFilters; Before you recursively call it, make sure you add the filter name to filters
            foreach (DashboardElementSchemaItem schemaItem in GE.Schema.Items)
            {
                foreach (string filterName in schemaItem.AppliedFilterNames)
                {
                    Boolean alreadyInFilters = false;
                    foreach (IFilterElement filter in filters)
                    {
                        if ((filter as FrameworkElement).Name == filterName)
                        {
                            alreadyInFilters = true;
                            break;
                        }
                    }
                    if (!alreadyInFilters)
                    {
                        foreach (IGalleryElement ge in this.Dashboard.AllElements)
                        {
                            if (ge is FrameworkElement && (ge as FrameworkElement).Name == filterName)
                            {
                                filters.Add(ge);
                                this.PopulateAllAffectingFilters(ge, ref filters);
                                break;
                            }
                        }
                    }
                }
            }
        }

        // Returns the list of Filter elements that are applicable to the specified table.
        // This includes all filter elements that use at least one column in this table.
        public Collection<FrameworkElement> GetApplicableFilterElements(GenericTable table)
        {
            return GetApplicableFilterElements(table, false);
        }

        /// <summary>
        /// Each FilteredTableColumnNames entry is "TableId.Column". Example: entry "Sales.Region"
        /// against table Id "Sales" includes the filter when Region is an ordinary column; if
        /// Region is missing or IsParameter, it is included only when includeParameterFields is
        /// true. The Contains check keeps a filter that targets several columns of the same table
        /// from being listed twice.
        /// </summary>
        public Collection<FrameworkElement> GetApplicableFilterElements(GenericTable table, Boolean includeParameterFields)
        {
            Collection<FrameworkElement> list = new Collection<FrameworkElement>();
            if (table.DateTimeColumn != null && this.DefaultTimeNavGE != null)
            {
                list.Add(this.DefaultTimeNavGE);
            }

            String[] split;

            // Get list of FILTER elements that use the table. 
            foreach (FrameworkElement element in this.Dashboard.AllElements)
            {
                if (element is IFilterElement)
                {
                    foreach (String filteredTableColumn in ((IFilterElement)element).FilteredTableColumnNames)
                    {
                        split = filteredTableColumn.Split('.');
                        if (split[0] == table.Id && !list.Contains(element))
                        {
                            // Strip out the tables that use a parameter as the assoicated column
                            if (includeParameterFields || (table.GetColumnByName(split[1]) != null && !table.GetColumnByName(split[1]).IsParameter))
                            {
                                list.Add(element);
                            }
                        }
                    }
                }
            }
            return list;
        }

        // Given an IFilterElement, returns the filteringColumnName associated with the given tableName; 
        // Returns null if not found
        public String FilteringColumnName(IFilterElement filter, String tableName)
        {
            String[] split;
            foreach (String tableColumnName in filter.FilteredTableColumnNames)
            {
                split = tableColumnName.Split('.');
                if (split[0].Trim() == tableName)
                {
                    return split[1].Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// A null argument clears the navigator and its element. An element without a TimeNavigator
        /// property leaves the previous default untouched.
        /// </summary>
        public void SetDefaultTimeNavigator(Object timeNavigatorElement)
        {
            if (timeNavigatorElement == null)
            {
                this.timeNavigator = null;
                this.TimeNavigator = null;
                this.DefaultTimeNavGE = null;
                return;
            }

            // The timeNavigatorElement must have a Timenavigator property
            PropertyInfo uiTimeNavigatorProperty = TypeExt.GetProperty(timeNavigatorElement.GetType(), "TimeNavigator");

            // If this element does not have a time navigator, then simply exit
            if (uiTimeNavigatorProperty == null)
            {
                return;
            }

            // If the property value is not a TimeNavigator, the field becomes null while the
            // element is still recorded as the default.
            this.timeNavigator = uiTimeNavigatorProperty.GetValue(timeNavigatorElement, null) as TimeNavigator;
            this.TimeNavigator = this.timeNavigator;
            this.DefaultTimeNavGE = timeNavigatorElement as FrameworkElement;

            // Outside deserialisation the new default is applied to every schema item that already
            // lists it as applicable, so elements pick it up without further user action.
            if (!this.Deserializing)
            {
                foreach (IGalleryElement ge in this.Dashboard.AllElements)
                {
                    foreach (DashboardElementSchemaItem schemaItem in ge.Schema.Items)
                    {
                        if (schemaItem.ApplicableFilterElements.Contains(this.DefaultTimeNavGE))
                        {
                            schemaItem.AddAppliedFilterName(this.DefaultTimeNavGE.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The setter only replaces the field; it leaves DefaultTimeNavGE unchanged.
        /// </summary>
        public TimeNavigator TimeNavigator
        {
            get
            {
                return this.timeNavigator;
            }

            set
            {
                this.timeNavigator = value;
            }
        }

        internal void ProcessOnLoad()
        {
            this.PopulateGenericTables();
        }

        /// <summary>
        /// Only simulated tables generate their rows here; other tables are left as they are.
        /// </summary>
        private void PopulateGenericTables()
        {
            foreach (GenericTable gt in this.GenericTables)
            {
                if (gt is SimulatedGenericTable)
                {
                    (gt as SimulatedGenericTable).PopulateData();
                }
            }
        }

        /// <summary>
        /// For each table, the range aligned to the current TimeContext is tried first and the raw
        /// range is the fallback. Failures in either step are swallowed, and the ranges that
        /// succeed are merged. Example: tables spanning Jan–Mar and Feb–Jun give one range covering
        /// Jan–Jun. The result is null when no table yields a range.
        /// </summary>
        internal TimeRange GetDataTimeRange()
        {
            TimeRange dataRange = null;

            foreach (GenericTable gt in this.GenericTables)
            {
                TimeRange tableRange = null;

                try
                {
                    tableRange = gt.GetDataTimeRangeAdustedToTimeUnit(this.TimeContext);
                }
                catch (Exception)
                {
                    // Ignore exceptions 
                }

                // Special case, some of the simulated tables can have K number of rows 
                // whose date-range is set to the value of the filter. There is an exception 
                // thrown for unaggregated GenericTables, we use that here. 
                if (tableRange == null)
                {
                    try
                    {
                        tableRange = gt.GetDataTimeRange();
                    }
                    catch (Exception)
                    {
                        // Ignore exceptions
                    }     
                }

                if (tableRange != null)
                {
                    // dataRange is null on the first successful table, so the union starts from
                    // that table's range.
                    dataRange = TimeRange.Union(dataRange, tableRange);
                }
            }
            return dataRange;
        }

        /// <summary>
        /// Only the tables and the simulation manager are replaced; the source dictionary and the
        /// computing engine keep their contents.
        /// </summary>
        internal void ResetData()
        {
            this.GenericTables = new GenericTableCollection(this);
            this.simulatedDataManager = new SimulatedDataManager(this);
        }

        public void RefreshDataTable(GenericTable t, int maxRows)
        {
            GenericTable newT = GenericTableSerializer.RefreshData(t as IDataRefreshable, this.refreshContext, maxRows);

            // refresh data failed...so keep current GT as-is
            if (newT == null)
            {
                return;
            }

            GenericTable currentT = this.GetGenericTable(t.Id);
            if (currentT != null)
            {
                this.GenericTables.Remove(currentT);
            }

            this.AddGenericTable(newT);
        }

        public void RefreshData()
        {
            // Not yet supported
        }

        internal SimulatedDataManager SimulatedDataManager
        {
            get
            {
                return this.simulatedDataManager;
            }
        }

        // Returns the collection of IDashboardElements that uses the specified table in their schema
        public Collection<IGalleryElement> GetDependentGalleryElements(GenericTable table)
        {
            // An element is listed once if any of its schema items names the table's Id exactly;
            // the break leaves only the inner loop, which is enough for this test.
            Collection<IGalleryElement> list = new Collection<IGalleryElement>();
            String tableName = table.Id;
            Boolean tableUsed;
            foreach (IGalleryElement element in this.Dashboard.AllElements)
            {
                tableUsed = false;
                foreach (DashboardElementSchemaItem schemaItem in element.Schema.Items)
                {
                    foreach (String tName in schemaItem.TableNames)
                    {
                        if (tName == tableName)
                        {
                            tableUsed = true;
                            break;
                        }
                    }
                }
                if (tableUsed)
                {
                    list.Add(element);
                }
            }
            return list;
        }

        /// <summary>
        /// A table whose Id is already present replaces the old one at the same position; otherwise
        /// it is appended.
        /// </summary>
        public void AddGenericTable(GenericTable table)
        {
            bool found = false;
            for (int i = 0; i < this.GenericTables.Count; i++)
            {
                if (this.GenericTables[i].Id == table.Id)
                {
                    this.GenericTables[i] = table;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                this.GenericTables.Add(table);
            }
        }

        public Boolean ContainsGenericTable(String tableName)
        {
            foreach (GenericTable table in this.GenericTables)
            {
                if (table.Id == tableName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lookup order: a stored table by Id, then null if a source exists for that name but has
        /// produced no table, then a new simulated table. The simulated table is stored, so a
        /// lookup of an unknown name grows GenericTables.
        /// </summary>
        public GenericTable GetGenericTable(String tableName)
        {
            foreach (GenericTable table in this.GenericTables)
            {
                if (table.Id == tableName)
                {
                    return table;
                }
            }

            foreach (GenericTableSource gts in this.GenericTableSources)
            {
                if (gts.TableName == tableName)
                {
                    return null;
                }                
            }

            GenericTable t = SimulatedDataManager.GetSimulatedTable(tableName);
            this.AddGenericTable(t);
            return t;
        }

        /// <summary>
        /// Runs only when no default time navigator exists. It sets the global range to the data's
        /// range and picks a unit from its length. Examples: 400 days gives 400/30 = 13.3, not
        /// under 13, so Year; 200 days gives 6.7, so Month; 20 days is at most 31, so Day. The
        /// boundary is 390 days, which gives exactly 13 and so Year.
        /// </summary>
        internal void SetDefaultTimeParams()
        {
            if (this.DefaultTimeNavGE == null)
            {
                TimeRange dataTimeRange = GetDataTimeRange();
                if (dataTimeRange == null)
                {
                    return;
                }

                this.ComputingEngine.GlobalTimeRangeCP.Value = dataTimeRange;

                TimeUnit tu = TimeUnit.Year;
                // default is to show a Year's worth of data. Only if data is really small, show Day
                double days = (dataTimeRange.End - dataTimeRange.Start).TotalDays;
                if (days / 30 < 13)
                {
                    tu = TimeUnit.Month;
                    if (days <= 31)
                    {
                        tu = TimeUnit.Day;
                    }
                }

                this.ComputingEngine.GlobalTimeUnitCP.Value = tu;  
            }
        }

        public TimeContext TimeContext
        {
            get { return this.Dashboard.TimeContext; }
        }

        // There are two major tasks done here:
        // 1) Managing the life cycle of table simulation when runtime mode is DesignDataView
        // 2) Holding Evaluation whenever we are in a mode where filter parameters can change unexpectedly (e.g. due to changing of parent's state)
        internal void HandleRuntimeModeChange(RuntimeMode oldMode, RuntimeMode newMode)
        {
            if (newMode == oldMode)
            {
                return;
            }

            // Every real mode change holds evaluation first; entering DesignDataView keeps the
            // hold and trims the simulated data.
            this.ComputingEngine.HoldEvaluation = true;

            if (newMode == RuntimeMode.DesignDataView)
            {
                this.ReduceSimulatedData();
            }

            // If the mode is changing out of Design mode, then release HoldEvaluation hold
            if (newMode != RuntimeMode.DesignDataView && !this.Deserializing && !this.WaitingForState)
            {
                this.ComputingEngine.HoldEvaluation = false;
            }
        }

        public void ReduceSimulatedData()
        {
            this.simulatedDataManager.ReduceSimulatedData();
        }

        internal void AddOrReplaceGenericTable(GenericTable newTable)
        {
            this.GenericTables[newTable.Id] = newTable; 
        }

        internal void RemoveGenericTable(GenericTable newTable)
        {
            this.GenericTables.Remove(newTable);
        }

        /// <summary>
        /// Any stored table with the source's name is removed so that GetGenericTable then returns
        /// null for that name until the source produces data, instead of a stale or simulated
        /// table.
        /// </summary>
        internal void AddOrReplaceGenericTableSource(GenericTableSource gts)
        {
            GenericTable table = this.GenericTables[gts.TableName];
            if (table != null)
            {
                this.GenericTables.Remove(table);
            }

            this.genericTableSourceDictionary[gts.TableName] = gts; 
            this.ComputingEngine.Add(gts);
        }

        /// <summary>
        /// Drops both the stored table for that name and the source entry.
        /// </summary>
        internal void RemoveGenericTableSource(GenericTableSource gts)
        {
            GenericTable table = this.GenericTables[gts.TableName];
            if (table != null)
            {
                this.GenericTables.Remove(table);
            }

            this.genericTableSourceDictionary.Remove(gts.TableName);
        }

        /// <summary>
        /// Writes two sibling elements under parentNode. Tables are written only when they
        /// implement IDataRefreshable and at least one element's schema uses them; every source is
        /// written.
        /// </summary>
        public void Serialize(XmlElement parentNode)
        {
            XmlDocument doc = parentNode.OwnerDocument;

            XmlElement tables = doc.CreateElement("RefreshableGenericTables");
            parentNode.AppendChild(tables);

            // Do not include any tables that is not being used by any GE
            foreach (GenericTable gt in this.GenericTables)
            {
                // Only serialize refreshable tables
                if (gt is IDataRefreshable && this.GetDependentGalleryElements(gt).Count > 0)
                {
                    gt.Serialize(tables);
                }
            }

            // GenericTableSource
            XmlElement genericTableSources = doc.CreateElement("GenericTableSources");
            parentNode.AppendChild(genericTableSources);
            foreach (GenericTableSource gts in this.GenericTableSources)
            {
                gts.Serialize(genericTableSources);
            }
        }

        /// <summary>
        /// Tables are read first and stored by Id. The global time context is set on the engine
        /// before sources are read.
        /// </summary>
        public void Deserialize(XmlElement parentNode)
        {
            // refreshable tables
            XmlElement tables = parentNode.GetElementsByTagName("RefreshableGenericTables")[0] as XmlElement;
            XmlElement tableNode;
            GenericTable table;
            foreach (XmlNode tNode in tables.ChildNodes)
            {
                tableNode = tNode as XmlElement;
                if (tableNode != null)
                {
                    // Now try to desialize as a regular data table
                    table = GenericTableSerializer.Deserialize(tableNode);

                    // Now try to desialize as a parameterized data table
                    if (table == null)
                    {
                        table = GenericTableReduced.Deserialize(tableNode, this);
                    }

                    if (table != null)
                    {
                        this.AddOrReplaceGenericTable(table);
                    }
                }
            }

            // GenericTableSources
            this.ComputingEngine.GlobalContextCP.Value = Dashboard.TimeContext;

            XmlNodeList ndList = parentNode.GetElementsByTagName ("GenericTableSources");

            if (ndList != null && ndList.Count > 0)
            {
                XmlElement elem = ndList [0] as XmlElement;
            
                XmlElement tempNode;
                GenericTableSource gts;
                foreach (XmlNode tNode in elem.ChildNodes) {
                    tempNode = tNode as XmlElement;
                    if (tempNode != null) {
                        gts = GenericTableSource.Deserialize (tempNode);
                        if (gts != null) {
                            // A later source with the same TableName overwrites an earlier one in
                            // the dictionary.
                            this.genericTableSourceDictionary [gts.TableName] = gts;
                        }
                    }
                }

                // Sources are registered only after all have been read; every source in the
                // dictionary is added to the engine, including any that were there before this
                // call.
                foreach (GenericTableSource source in this.GenericTableSources)
                {
                    this.ComputingEngine.Add(source);
                } 
            }
        }

        /// <summary>
        /// Each parameter's value is looked up by its Id in the state entry for the table, then by
        /// "&amp;" plus the Id. A missing table entry or parameter yields null, which also becomes
        /// the new default. Example: state {"Sales": {"&amp;Region": "West"}} with Region
        /// defaulting to "East" sets "West" and invalidates the Sales source. Only sources whose
        /// defaults actually changed are invalidated.
        /// </summary>
        internal void SetGenericDataSourcesState(DashboardParametersState state)
        {
            Boolean changed;
            Dictionary<string,object> tableParams;
            object val;
            
            foreach (GenericTableSource gts in this.GenericTableSources)
            {
                changed = false;
                tableParams = null;

                state.TryGetValue(gts.TableName, out tableParams);

                foreach (GenericTableParameter gtp in gts.Parameters)
                {
                    val = null;
                    if (tableParams != null && !tableParams.TryGetValue(gtp.Id, out val))
                    {
                        // try with an & in front
                        tableParams.TryGetValue("&" + gtp.Id, out val);
                    }

                    if (!Object.Equals(gtp.DefaultValue, val))
                    {
                        gtp.DefaultValue = val;
                        changed = true;
                    }
                }

                if (changed)
                {
                    this.InvalidateGenericDataSource(gts);
                }
            }
        }

        private void InvalidateGenericDataSource(GenericTableSource ds)
        {
            this.ComputingEngine.InvalidateGenericDataSource(ds);
        }

        /// <summary>
        /// Joins each element's schema description, indented by two spaces, with a blank line
        /// between elements.
        /// </summary>
        public String Details()
        {
            String newline = "\r\n";
            String details = "--- Details ---" + newline;
            foreach (IDashboardElement de in this.Dashboard.Elements)
            {
                details += de.Schema.Details("  ") + newline + newline;
            }
            return details;
        }

        #region IDisposable Members

        private Boolean isDisposed;

        public void Dispose()
        {
            // The hold is set before cleanup because Dispose(true) sets ComputingEngine to null.
            this.ComputingEngine.HoldEvaluation = true; 
            this.Dispose(true);
        }

        /// <summary>
        /// The isDisposed flag makes this cleanup run only once.
        /// </summary>
        protected virtual void Dispose(Boolean isDisposing)
        {
            if (!this.isDisposed)
            {
                this.isDisposed = true; 
                if (isDisposing)
                {
                    if (this.GenericTables != null)
                        this.GenericTables.Clear();
                    this.timeNavigator = null;
                    this.DefaultTimeNavGE = null;
                    this.Dashboard = null;
                    this.ComputingEngine = null;
                }
            }
        }

        #endregion

    }
}
