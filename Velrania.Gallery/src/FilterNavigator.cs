/*
 * Builds a selectable list or tree of filter entries from an input table and publishes what the
 * user picks. Evaluate passes InputTable to LoadTreeData. LoadTreeData indexes nodes by key in
 * treeNodes under a synthetic root, flattens them depth-first into treeNodesList, binds that list
 * to the control held in HierarchyTreeList and restores the previous selection. Control events and
 * SetState all lead to HandleSelectedItem or HandleSelectedItems, which expand a choice to its
 * leaf keys and set SelectedStrings, SelectedLabel and SelectedKey. Those setters push values to
 * output connection points, which exist only after RegisterConnections. Display settings call
 * Refresh, and all settings are saved to and loaded from XML attributes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Data;
using Velrania.Gallery;
using Velrania.Runtime;
using Parts;
using ComponentArt.Win.DataVisualization.Charting;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using ComponentArt.Win.DataVisualization.Data;

namespace Velrania.Gallery
{
    /// <summary>
    /// Subclasses supply the four schema items and assign HierarchyTreeList; everything else here
    /// works with either a TreeList or a DropDownTreeList through type checks or dynamic calls.
    /// </summary>
    public abstract class FilterNavigator : GalleryElement, IFilterElement, global::Parts.ICanEvaluate
    {
        /// <summary>
        /// Indent width applied to the tree control when Structure is Tree; List uses zero, so
        /// every entry lines up at the same offset.
        /// </summary>
        protected const double INDENT = 20;
        /// <summary>
        /// Key of the synthetic root node and the signal for "everything selected"; both selection
        /// handlers compare trimmed keys against it.
        /// </summary>
        const string SelectAllIndicator = "";

        /// <summary>
        /// One slot per entry of SimulatedDataManager.filterSchemas, each of the form
        /// "table:targetColumn"; a slot is set to null once it has been applied, or cleared for
        /// good when targets are deserialized.
        /// </summary>
        string[] targetsForSimulatedTables;
        /// <summary>
        /// Set by ClearState and reset by every selection path; while it is true, LoadTreeData
        /// drops the previous selection, so a reload falls back to the first entry.
        /// </summary>
        bool stateCleared;

        /// <summary>
        /// Output connection points stay null until RegisterConnections runs, so every setter that
        /// writes to them checks for null first.
        /// </summary>
        global::Parts.ConnectionPoint filterTargetsCP;
        global::Parts.ConnectionPoint selectedStringsCP;
        global::Parts.ConnectionPoint selectedLabelCP;
        global::Parts.ConnectionPoint selectedKeyCP;
        global::Parts.ConnectionPoint selectedItemCP;
        global::Parts.ConnectionPoint selectedItemsCP;

        IList<string> filterTargets;

        TreeListDataItem selectAllItem;
        /// <summary>
        /// Maps a key string to its node, including the root and placeholder parents created from
        /// parent-key values; replaced on every LoadTreeData.
        /// </summary>
        Dictionary<string, TreeListDataItem> treeNodes;
        /// <summary>
        /// Depth-first flattening that is bound as the control's ItemsSource; it starts with the
        /// root only when SelectAll is on.
        /// </summary>
        Collection<TreeListDataItem> treeNodesList;
        /// <summary>
        /// Last data passed to LoadTreeData. ReloadTreeData rebuilds from it, and the selection
        /// paths return early while it is null.
        /// </summary>
        IEnumerable treeData;
        /// <summary>
        /// Snapshot taken at the start of LoadTreeData: the IList&lt;string&gt; of keys in multi
        /// mode, the key string in single mode, or null after ClearState.
        /// </summary>
        object previousSelection;
        TreeListDataItem rootNode;

        /// <summary>
        /// The Name of each parameter is what GetDashboardParameterValue matches on; the
        /// ObjectName, ObjectDescription and ParameterSource values are filled in by
        /// GetDashboardParameters.
        /// </summary>
        DashboardParameter selectedItemParam = new DashboardParameter("SelectedItem", GenericTableParameterKind.String, "", "");
        DashboardParameter selectedItemsParam = new DashboardParameter("SelectedItems", GenericTableParameterKind.String, "", "");

        public FilterNavigator()
        {
            // Copies the shared simulated schema list so this instance can null out entries
            // without changing the static array.
            targetsForSimulatedTables = new string[SimulatedDataManager.filterSchemas.Length];
            for (int i = 0; i < SimulatedDataManager.filterSchemas.Length; i++)
                targetsForSimulatedTables[i] = SimulatedDataManager.filterSchemas[i];
        }

        #region Properties
        /// <summary>
        /// This change handler, like the others below, only calls Refresh, which reapplies the
        /// indent; the tree contents change only when LoadTreeData runs again.
        /// </summary>
        public static readonly DependencyProperty AllowMultiSelectProperty = DependencyProperty.Register("AllowMultiSelect", typeof(bool), typeof(FilterNavigator),
              new PropertyMetadata(false, OnAllowMultiSelectPropertyChanged));

        [UIProperty("Allow Multi Select")]
        public bool AllowMultiSelect
        {
            get { return (bool)GetValue(AllowMultiSelectProperty); }
            set { SetValue(AllowMultiSelectProperty, value); }
        }

        private static void OnAllowMultiSelectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FilterNavigator fn = d as FilterNavigator;
            if (!fn.IsDisposed)
                fn.Refresh();
        }

        public static readonly DependencyProperty ShowIconsProperty = DependencyProperty.Register("ShowIcons", typeof(bool), typeof(FilterNavigator),
              new PropertyMetadata(false, OnShowIconsPropertyChanged));

        [UIProperty("Show Icons")]
        public bool ShowIcons
        {
            get { return (bool)GetValue(ShowIconsProperty); }
            set { SetValue(ShowIconsProperty, value); }
        }

        private static void OnShowIconsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FilterNavigator fn = d as FilterNavigator;
            if (!fn.IsDisposed)
                fn.Refresh();
        }

        public static readonly DependencyProperty StructureProperty = DependencyProperty.Register("Structure", typeof(StructureType),
            typeof(FilterNavigator), new PropertyMetadata(StructureType.List, OnStructurePropertyChanged));

        [UIProperty("Data Structure")]
        public StructureType Structure
        {
            get { return (StructureType)GetValue(StructureProperty); }
            set { SetValue(StructureProperty, value); }
        }

        private static void OnStructurePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FilterNavigator fn = d as FilterNavigator;
            if (!fn.IsDisposed)
                fn.Refresh();
        }

        /// <summary>
        /// Defaults to true: the root "all" entry then comes first in the list, and ClearState
        /// selects it.
        /// </summary>
        public static readonly DependencyProperty SelectAllProperty = DependencyProperty.Register("SelectAll", typeof(bool), typeof(FilterNavigator),
              new PropertyMetadata(true, OnSelectAllPropertyChanged));

        [UIProperty("Allow Select All")]
        public bool SelectAll
        {
            get { return (bool)GetValue(SelectAllProperty); }
            set { SetValue(SelectAllProperty, value); }
        }

        private static void OnSelectAllPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FilterNavigator fn = d as FilterNavigator;
            if (!fn.IsDisposed)
                fn.Refresh();
        }

        /// <summary>
        /// Becomes the root node's label when the tree is built and the published label when
        /// everything is selected. A new value shows only after the next LoadTreeData, because the
        /// label is copied into the root at build time.
        /// </summary>
        public static readonly DependencyProperty SelectAllTextProperty = DependencyProperty.Register("SelectAllText", typeof(string), typeof(FilterNavigator),
              new PropertyMetadata("All", OnSelectAllTextPropertyChanged));

        [UIProperty("Select All Text")]
        public string SelectAllText
        {
            get { return (string)GetValue(SelectAllTextProperty); }
            set { SetValue(SelectAllTextProperty, value); }
        }

        private static void OnSelectAllTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FilterNavigator fn = d as FilterNavigator;
            if (!fn.IsDisposed)
                fn.Refresh();
        }

        /// <summary>
        /// Label published when a multi selection is empty.
        /// </summary>
        public string SelectNoneText
        {
            get { return string.Empty; }
        }

        private void SelectItemByKey(object key)
        {
            // Before any data has loaded there are no nodes to match, so the request is ignored.
            if (treeData == null)
                return;

            // if SelectAll false then set the selected item to the 1st item since SelectAllText would not be an intended option
            if (key.ToString() == SelectAllIndicator && !SelectAll && rootNode != null && rootNode.Children != null && rootNode.Children.Count > 0)
            {
                SelectItemByKey(rootNode.Children[0].Key);
                return;
            }

            // With remote rendering there is no local control to update, so the key is published
            // directly.
            if (this.IsRemoteRendered)
            {
                HandleSelectedItem((key ?? "").ToString());
                return;
            }

            // my own custom redrawing of selection in winform because built-in TreeList and DropDownTreeList redrawing has flaws
            // in remote case, the winform components only serve as placeholders and wil be removed
            if (this.HierarchyTreeList is TreeList)
            {
                ((TreeList)this.HierarchyTreeList).SelectedItems.Clear();
                // Selection is cleared first so that at most one item ends up selected. Keys are
                // compared with object.Equals, so the key passed in must be a string like the node
                // keys built by LoadTreeData.
                foreach (object item in ((TreeList)this.HierarchyTreeList).Items)
                {
                    if (item is TreeListDataItem && object.Equals(((TreeListDataItem)item).Key, key))
                    {
                        ((TreeList)this.HierarchyTreeList).SelectedItems.Add(item);
                        break;
                    }
                }
            }
            else if (this.HierarchyTreeList is DropDownTreeList)
            {
                // If no item matches, the drop-down keeps its current selection.
                foreach (object item in ((DropDownTreeList)this.HierarchyTreeList).Items)
                {
                    if (item is TreeListDataItem && object.Equals(((TreeListDataItem)item).Key, key))
                    {
                        ((DropDownTreeList)this.HierarchyTreeList).SelectedItem = item;
                        break;
                    }
                }
            }
        }

        public override void ClearState()
        {
            // Publishes the all key first, then moves the control itself to its first item: the
            // root when SelectAll is on, otherwise the first child.
            SelectedKey = SelectAllIndicator;
            SelectItemByKey(SelectedKey);

            if (!this.IsRemoteRendered && this.HierarchyTreeList != null)
            {
                TreeList treelist = this.HierarchyTreeList as TreeList;
                if (treelist != null && treelist.Items != null && treelist.Items.Count > 0)
                {
                    treelist.SelectedItems.Clear();
                    treelist.SelectedItems.Add(treelist.Items[0]);
                    stateCleared = true;
                    return;
                }

                DropDownTreeList ddl = this.HierarchyTreeList as DropDownTreeList;
                if (ddl != null && ddl.Items != null && ddl.Items.Count > 0)
                {
                    ddl.SelectedItem = ddl.Items[0];
                }
            }

            stateCleared = true;
        }

        public override void SetState(string name, object val)
        {
            // Any restored state counts as a real selection, so the next LoadTreeData keeps it.
            stateCleared = false;

            if (name == "SelectedItem")
            {
                // SelectedKey is set before the control is moved, so the key is published even
                // when no matching item exists yet.
                SelectedKey = val.ToString();
                SelectItemByKey(SelectedKey);
            }
            else if (name == "SelectedItems")
            {
                // Old checks are removed first so that only the restored keys end up checked.
                if (this.HierarchyTreeList is TreeList)
                {
                    ((TreeList)this.HierarchyTreeList).CheckedItems.Clear();
                }
                else if (this.HierarchyTreeList is DropDownTreeList)
                {
                    ((DropDownTreeList)this.HierarchyTreeList).CheckedItems.Clear();
                }

                // Expects the comma-joined form produced by GetDashboardParameterValue; for
                // example, "A,B" gives ["A","B"].
                string[] keys = val.ToString().Split(',');
                // Written to the field, not the property, so no output is pushed here; the next
                // LoadTreeData reads these keys back as the previous selection.
                selectedStrings = keys;
                
                if (treeNodes != null)
                {
                    TreeListDataItem item;
                    foreach (string key in keys)
                    {
                        item = null;
                        // Keys with no node are still kept in selectedStrings but nothing is
                        // checked for them. Each Add raises the collection's change event, so an
                        // attached CheckedItems_CollectionChanged spreads the check to children
                        // and ancestors.
                        if (treeNodes.TryGetValue(key, out item) && item != null)
                        {
                            if (this.HierarchyTreeList is TreeList)
                            {
                                ((TreeList)this.HierarchyTreeList).CheckedItems.Add(item);
                            }
                            else if (this.HierarchyTreeList is DropDownTreeList)
                            {
                                ((DropDownTreeList)this.HierarchyTreeList).CheckedItems.Add(item);
                            }
                        }
                    }
                }
            }
        }

        ///<summary> IDashboardParameter
        /// IProvideDashboardParameters
        ///</summary>
        public override IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            // Id falls back to Name, and the description falls back to that same name when Title
            // is null.
            selectedItemParam.ObjectName = !string.IsNullOrEmpty(this.Id) ? this.Id : this.Name;
            selectedItemParam.ObjectDescription = this.Title ?? selectedItemParam.ObjectName;
            selectedItemParam.ParameterSource = this;

            selectedItemsParam.ObjectName = !string.IsNullOrEmpty(this.Id) ? this.Id : this.Name;
            selectedItemsParam.ObjectDescription = this.Title ?? selectedItemsParam.ObjectName;
            selectedItemsParam.ParameterSource = this;

            return new DashboardParameter[] { selectedItemParam, selectedItemsParam };
        }

        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            // SelectedItem returns the current key, SelectedItems returns the leaf keys joined
            // with commas (["A","B"] gives "A,B"), and any other parameter name returns null.
            if (dp.Name == selectedItemParam.Name)
            {
                string sk = SelectedKey;
                return sk == null ? null : sk.ToString();
            }
            else if (dp.Name == selectedItemsParam.Name)
            {
                return SelectedStrings == null ? null : string.Join(",", SelectedStrings);
            }
            return null;
        }

        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            return GetDashboardParameterValue(dp);
        }

        #endregion

        #region Dataprovider functions
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            // Declares the input first and then reapplies the indent; the tree itself is rebuilt
            // when Evaluate runs.
            ConnectToComputingEngine();
            Refresh();
        }

        private void ConnectToComputingEngine()
        {
            // Declares the single input this element is evaluated from, built from the keys schema
            // item.
            DefineInputProperty("InputTable", KeysSchemaItem.FilteredTableVE(true));
        }

        public override void ConnectToDataProvider()
        {
            // If the input cannot be defined, the method returns without publishing any targets.
            try { ConnectToComputingEngine(); }
            catch { return; }

            // The getter also merges any pending simulated targets before they are published.
            if (this.FilteredTableColumnNames != null)
            {
                FilterTargets = FilteredTableColumnNames;
            }
        }
        #endregion

        #region IPartComputable members
        public override void RegisterConnections()
        {
            // Gives the element an identifier for its connections and its parameter ObjectName.
            if (string.IsNullOrEmpty(this.Id))
            {
                this.Id = this.Name;
            }

            // Outputs must be registered before the property setters can publish. Values set
            // earlier went only to the fields, so they are replayed below.
            this.filterTargetsCP = RegisterOutput("FilterTargets");
            this.selectedStringsCP = RegisterOutput("SelectedStrings");
            this.selectedLabelCP = RegisterOutput("SelectedLabel");
            this.selectedKeyCP = RegisterOutput("SelectedKey");
            this.selectedItemCP = RegisterOutput("SelectedItem");
            this.selectedItemsCP = RegisterOutput("SelectedItems");

            if (selectedStrings != null)
            {
                // SelectedKey feeds both the key output and the item output, and the item-list
                // output gets the comma-joined form.
                selectedStringsCP.Value = selectedStrings;
                selectedKeyCP.Value = SelectedKey;
                selectedItemCP.Value = SelectedKey;
                selectedItemsCP.Value = string.Join(",", selectedStrings);
            }
            if (selectedLabel != null)
                selectedLabelCP.Value = selectedLabel;

            if (FilteredTableColumnNames != null)
            {
                FilterTargets = FilteredTableColumnNames;
            }
        }

        /// <summary>
        /// Mirrors every assignment to the FilterTargets output once it exists.
        /// </summary>
        private IList<string> FilterTargets
        {
            get { return filterTargets; }
            set
            {
                filterTargets = value;
                if (filterTargetsCP != null)
                {
                    filterTargetsCP.Value = value;
                }
            }
        }

        IList<string> selectedStrings;
        /// <summary>
        /// Leaf keys of the current selection; the setter feeds the SelectedStrings output and the
        /// comma-joined SelectedItems output.
        /// </summary>
        public IList<string> SelectedStrings
        {
            get { return selectedStrings; }
            set
            {
                selectedStrings = value;
                if (selectedStringsCP != null)
                {
                    // prevents circular evaluation; because the selected element would be assigned value EVEN IF selection not modified 
                    // => the selected element out = dependent elements of selected element in = selected element gets re-evaluated...
                    // BUT we also need to account for if the dependencies of this element have not been evluated yet (newly created select)
                    if ((selectedStrings == null || selectedStrings.Count == 0) && InputTable == null)
                        return;
                    // Compares with the value already on the output, in order: ["A","B"] against
                    // ["A","B"] publishes nothing, while ["B","A"] counts as a change.
                    var exisitng = (selectedStringsCP.Value as IList<string>);
                    if (exisitng != null && value != null && exisitng.SequenceEqual(value))
                        return;

                    selectedStringsCP.Value = value;
                    selectedItemsCP.Value = string.Join(",", value);
                }
            }
        }

        string selectedLabel;
        public string SelectedLabel
        {
            get { return selectedLabel; }
            set
            {
                selectedLabel = value;
                if (selectedLabelCP != null)
                    selectedLabelCP.Value = value;
            }
        }

        string selectedKey;
        /// <summary>
        /// In single mode this is the chosen node's key; in multi mode it is the first selected
        /// leaf key. The setter feeds both the SelectedKey and SelectedItem outputs.
        /// </summary>
        public string SelectedKey
        {
            get { return selectedKey; }
            set
            {
                selectedKey = value;
                if (selectedKeyCP != null)
                {
                    selectedKeyCP.Value = value;
                    selectedItemCP.Value = value;
                }
            }
        }

        private object inputTable;
        /// <summary>
        /// The setter only stores the value; new data takes effect when Evaluate runs.
        /// </summary>
        public object InputTable
        {
            get { return inputTable; }
            set
            {
                inputTable = value;
            }
        }

        public void Evaluate()
        {
            // Input that is not enumerable becomes null, which LoadTreeData stores as treeData
            // before returning without building anything.
            LoadTreeData(InputTable as IEnumerable);
        }

        internal virtual void Refresh()
        {
            // Only the local control's indent is adjusted here; remote rendering has no control to
            // change.
            if (IsDisposed || IsRemoteRendered)
                return;

            if (this.HierarchyTreeList is TreeList)
            {
                (this.HierarchyTreeList as TreeList).Indent = (Structure == StructureType.List) ? 0 : INDENT;
            }
            else if (this.HierarchyTreeList is DropDownTreeList)
            {
                (this.HierarchyTreeList as DropDownTreeList).Indent = (Structure == StructureType.List) ? 0 : INDENT;
            }
        }

        #endregion

        #region abstract members
        /// <summary>
        /// LoadTreeData reads the first field name of the Keys and Labels items as the key and
        /// label columns. ParentKeys is optional and is used only in Tree mode.
        /// </summary>
        internal abstract DashboardElementSchemaItem KeysSchemaItem { get; }
        internal abstract DashboardElementSchemaItem TableSchemaItem { get; }
        internal abstract DashboardElementSchemaItem LabelsSchemaItem { get; }
        internal abstract DashboardElementSchemaItem ParentKeysSchemaItem { get; }
        #endregion

        /// <summary>
        /// Holds a TreeList or a DropDownTreeList; any other value is skipped by the type checks,
        /// and LoadTreeData returns early while it is null.
        /// </summary>
        protected object HierarchyTreeList { get; set; }

        public virtual Collection<TreeListDataItem> GetNodes()
        {
            // With SelectAll, the single root carries the whole hierarchy; otherwise the top-level
            // nodes are returned directly.
            if (SelectAll)
                return new Collection<TreeListDataItem> { rootNode };
            else
                return new Collection<TreeListDataItem>(rootNode.Children);
        }

        public virtual IEnumerable<TreeListDataItem> GetNodesList()
        {
            return treeNodesList;
        }

        protected virtual void LoadTreeData(IEnumerable data)
        {
            if (IsDisposed)
                return;

            try
            {
                bool multi = AllowMultiSelect;
                // The previous selection is captured before anything is rebuilt so it can be
                // matched against the new nodes afterwards.
                previousSelection = stateCleared ? null 
                                          : multi ? (object)SelectedStrings
                                                  : (object)SelectedKey;
                // The data is stored before the guard below, so ReloadTreeData can build it later
                // once the control and provider exist.
                treeData = data;

                if (data == null || this.HierarchyTreeList == null || this.DataProvider == null)
                    return;

                // The first field name of each schema item names the column that
                // GenericPropertyInfo reads from every record.
                GenericPropertyInfo keyPropInfo = new GenericPropertyInfo(this.KeysSchemaItem.Input.FieldNames()[0]);
                GenericPropertyInfo labelPropInfo = new GenericPropertyInfo(this.LabelsSchemaItem.Input.FieldNames()[0]);
                // Parent keys are read only in Tree mode with a ParentKeys item; otherwise every
                // record goes under the root.
                GenericPropertyInfo parentKeyPropInfo = (this.Structure == StructureType.Tree && this.ParentKeysSchemaItem != null)
                                                        ? new GenericPropertyInfo(this.ParentKeysSchemaItem.Input.FieldNames()[0]) : null;

                // the simulated data won't go through our 'mapping code' that creates the columns needed for a hierarchy
                if (data is SimulatedHierarchyTable)
                {
                    // Simulated data is replaced with a new table that is told whether parent keys
                    // are configured.
                    data = new SimulatedHierarchyTable(this.ParentKeysSchemaItem != null);
                }

                string rootKey = SelectAllIndicator;
                treeNodes = new Dictionary<string, TreeListDataItem>();
                rootNode = new TreeListDataItem { Key = rootKey, Label = this.SelectAllText };
                // The root is registered under its key so that records whose parent key equals it
                // attach directly to the root.
                treeNodes.Add(rootKey, rootNode);

                object objKey, objLabel, objParentKey;
                string strKey, strLabel, parentKey;
                TreeListDataItem parentNode, item;
                foreach (object record in data)
                {
                    objKey = keyPropInfo.GetValue(record);
                    // Null keys and labels become empty strings.
                    strKey = objKey == null ? "" : objKey.ToString();

                    objLabel = labelPropInfo.GetValue(record);
                    strLabel = objLabel == null ? "" : objLabel.ToString();

                    parentNode = null;
                    if (Structure == StructureType.Tree && parentKeyPropInfo != null)
                    {
                        objParentKey = parentKeyPropInfo.GetValue(record);
                        parentKey = objParentKey == null ? "" : objParentKey.ToString();
                        // An unknown parent key creates a placeholder labelled with the key
                        // itself. For rows (B, parent A) then (A "Alpha", parent P), the first row
                        // creates placeholder A and puts B under it. The second row then relabels
                        // A as Alpha and hangs it under P.
                        if (!treeNodes.TryGetValue(parentKey, out parentNode))
                        {
                            parentNode = new TreeListDataItem { Key = parentKey, Label = parentKey };
                            treeNodes.Add(parentKey, parentNode);
                        }
                    }
                    else
                    {
                        // In List mode, or without a parent column, every record hangs directly
                        // off the root.
                        parentKey = rootKey;
                        parentNode = rootNode;
                    }

                    // check if the record is already up...
                    bool containsKey = false;
                    // Duplicates are checked only among this parent's children, by key string. Two
                    // rows with key A under the same parent give one node, and the first row's
                    // label is kept.
                    foreach (TreeListDataItem child in parentNode.Children)
                    {
                        if (child.Key.ToString() == strKey)
                        {
                            containsKey = true;
                            break;
                        }
                    }

                    // A row whose key equals its own parent key is skipped. A key that appears
                    // under two different parents is the same node object in both child lists,
                    // with its label and ParentKey taken from the last row.
                    if (!containsKey && strKey != parentKey)
                    {
                        if (treeNodes.TryGetValue(strKey, out item))
                        {
                            item.Label = strLabel;
                            item.ParentKey = parentKey;
                        }
                        else
                        {
                            item = new TreeListDataItem { Key = strKey, Label = strLabel, ParentKey = parentKey, Depth = parentNode.Depth + 1 };
                            treeNodes.Add(strKey, item);
                        }
                        parentNode.Children.Add(item);
                    }
                }

                // Attaches to the root every node not already there whose ParentKey is null or
                // empty, such as placeholder parents that never had a row of their own.
                foreach (TreeListDataItem node in treeNodes.Values)
                {
                    if (node != rootNode && !rootNode.Children.Contains(node))
                    {
                        if (node.ParentKey == null || node.ParentKey.ToString() == "")
                        {
                            rootNode.Children.Add(node);
                        }
                    }
                }

                treeNodesList = new Collection<TreeListDataItem>();
                if (SelectAll)
                {
                    treeNodesList.Add(rootNode);
                }
                // InsertChildren skips nodes already in the list, so a node shared by two parents
                // appears once, at its first position.
                InsertChildren(rootNode, treeNodesList);

                if (multi)
                {
                    // get all the leaves of the selected items
                    List<TreeListDataItem> leaves = new List<TreeListDataItem>();
                    string[] selectedKeys = new string[] { };

                    // Previous keys are matched against every flattened node, branch or leaf. The
                    // matching nodes are checked again in the control and passed on as the new
                    // selection.
                    if (treeNodesList.Count > 0)
                    {
                        if (previousSelection != null)
                        {
                            IList<string> selectedKeysFromPrev = (IList<string>)previousSelection;
                            foreach (TreeListDataItem node in treeNodesList)
                            {
                                if (selectedKeysFromPrev.Contains<object>(node.Key))
                                    leaves.Add(node);
                            }
                        }
                        // Null or empty keys are dropped before publishing.
                        selectedKeys = leaves.Select(x => (x.Key ?? "").ToString()).Where(k => !string.IsNullOrEmpty(k)).ToArray();
                    }

                    // the dropdowntree and treelist use a different naming scheme for checked items/ multi selections so need to do the following...
                    if (!this.IsRemoteRendered)
                    {
                        // The two control types are used through dynamic because they share
                        // ItemsSource and CheckedItems without a common type here. ItemsSource is
                        // bound first so the nodes checked below belong to the new source.
                        dynamic treeList = HierarchyTreeList;
                        treeList.ItemsSource = treeNodesList;

                        foreach (TreeListDataItem node in leaves)
                        {
                            treeList.CheckedItems.Add(node);
                        }
                    }

                    // HandleSelectedItems expands branch keys to their leaves; an empty array
                    // publishes an empty selection.
                    HandleSelectedItems(selectedKeys);
                }
                else
                {
                    TreeListDataItem selectedNode = null;
                    string selectedKey = null;
                    if (treeNodesList.Count > 0)
                    {
                        // The first entry is the default (the root when SelectAll is on). It is
                        // replaced by the node whose key string equals the previous key: with
                        // [root, A, B] and previous key B, B is chosen, and if B is gone from the
                        // new data the first entry stays.
                        selectedNode = treeNodesList[0];

                        // preserve previous selection
                        if (previousSelection != null)
                        {
                            foreach (TreeListDataItem node in treeNodesList)
                            {
                                if (node.Key.ToString() == previousSelection.ToString())
                                {
                                    selectedNode = node;
                                    break;
                                }
                            }
                        }
                        selectedKey = selectedNode.Key.ToString();
                    }

                    if (!this.IsRemoteRendered)
                    {
                        dynamic treeList = HierarchyTreeList;
                        treeList.ItemsSource = treeNodesList;

                        treeList.SelectedItem = selectedNode;
                    }

                    // selectedKey stays null when there are no nodes, which HandleSelectedItem
                    // treats as selecting everything.
                    HandleSelectedItem(selectedKey);
                }
            }
            catch(Exception exc)
            {
                exc.ToString();
            }
        }

        protected void ReloadTreeData()
        {
            if (IsDisposed)
                return;

            // The indent is set before rebuilding so that the checkboxes are drawn with the
            // hierarchy's spacing, as the comment below explains.
            if (!this.IsRemoteRendered)
            {
                // if treelist is populated in OnContentChanged then checkbox will be ghosted because of the hierarchy indent difference
                if (this.HierarchyTreeList is TreeList)
                {
                    (this.HierarchyTreeList as TreeList).Indent = (Structure == StructureType.List) ? 0 : INDENT;
                }
                else if (this.HierarchyTreeList is DropDownTreeList)
                {
                    (this.HierarchyTreeList as DropDownTreeList).Indent = (Structure == StructureType.List) ? 0 : INDENT;
                }
            }

            LoadTreeData(treeData);
        }

        private void InsertChildren(TreeListDataItem item, Collection<TreeListDataItem> list)
        {
            // Pre-order walk: each child is followed by its subtree, so root → (A → A1, B) gives
            // A, A1, B.
            foreach (TreeListDataItem child in item.Children)
            {
                if (!list.Contains(child))
                {
                    list.Add(child);
                    InsertChildren(child, list);
                }
            }
        }

        private void PopulateItemList(TreeListDataItem item, Collection<TreeListDataItem> list)
        {
            list.Add(item);
            foreach (TreeListDataItem child in item.Children)
            {
                PopulateItemList(child, list);
            }
        }

        protected void CheckedItems_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps the checkboxes consistent with the hierarchy. The handler detaches itself
            // while editing so its own Add and Remove calls do not re-enter it, and reattaches
            // before publishing.
            if (IsDisposed)
                return;

            ObservableCollection<Object> checkedItems = sender as ObservableCollection<Object>;
            checkedItems.CollectionChanged -= CheckedItems_CollectionChanged;

            if (e.NewItems != null)
            {
                TreeListDataItem item, current, parent;
                foreach (object checkedItem in e.NewItems)
                {
                    item = checkedItem as TreeListDataItem;
                    if (item != null)
                    {
                        // Checking a node checks its whole subtree, then the walk goes upward:
                        // each ancestor is checked once all its children are. With parent P over A
                        // and B, and B already checked, checking A checks P as well.
                        AddCheckedItems(checkedItems, item);

                        for (current = item; current != null && current.ParentKey != null; current = parent)
                        {
                            parent = null;
                            if (treeNodes.TryGetValue(current.ParentKey.ToString(), out parent) && parent != null && !checkedItems.Contains(parent))
                            {
                                if (parent.Children.All(c => checkedItems.Contains(c)))
                                {
                                    checkedItems.Add(parent);
                                }
                            }
                        }
                    }
                }
            }

            if (e.OldItems != null)
            {
                TreeListDataItem item, current, parent;
                foreach (object checkedItem in e.OldItems)
                {
                    item = checkedItem as TreeListDataItem;
                    if (item != null)
                    {
                        // The removed item is no longer in the collection, so HasAllCheckedItems
                        // reports false for it, and its checked descendants are removed too.
                        if (!HasAllCheckedItems(checkedItems, item))
                        {
                            RemoveCheckedItems(checkedItems, item);
                        }

                        // Every checked ancestor is unchecked, because a branch with an unchecked
                        // descendant cannot stay checked.
                        for (current = item; current != null && current.ParentKey != null; current = parent)
                        {
                            parent = null;
                            if (treeNodes.TryGetValue(current.ParentKey.ToString(), out parent) && parent != null && checkedItems.Contains(parent))
                            {
                                checkedItems.Remove(parent);
                            }
                        }
                    }
                }
            }

            checkedItems.CollectionChanged += CheckedItems_CollectionChanged;

            // Publishes the whole checked collection, branch nodes included; HandleSelectedItems
            // reduces it to leaves.
            HandleSelectionChange(checkedItems, true);
        }

        private void AddCheckedItems(IList<Object> checkedItems, TreeListDataItem item)
        {
            // Checks for existing membership so that a node is never added twice.
            if (!checkedItems.Contains(item))
            {
                checkedItems.Add(item);
            }

            foreach (TreeListDataItem child in item.Children)
            {
                AddCheckedItems(checkedItems, child);
            }
        }

        private void RemoveCheckedItems(IList<Object> checkedItems, TreeListDataItem item)
        {
            if (checkedItems.Contains(item))
            {
                checkedItems.Remove(item);
            }

            foreach (TreeListDataItem child in item.Children)
            {
                RemoveCheckedItems(checkedItems, child);
            }
        }

        private bool HasAllCheckedItems(IList<Object> checkedItems, TreeListDataItem item)
        {
            // True only when the node and every descendant are checked; for a leaf this is just
            // its own membership.
            if (!checkedItems.Contains(item))
            {
                return false;
            }

            foreach (TreeListDataItem child in item.Children)
            {
                if (!HasAllCheckedItems(checkedItems, child))
                {
                    return false;
                }
            }

            return true;
        }

        protected void SelectedItems_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDisposed)
                return;

            // In multi mode the checkboxes carry the selection, so any row selection is cleared
            // right away. The handler detaches itself first so that Clear does not re-enter it.
            if (AllowMultiSelect)
            {
                ObservableCollection<Object> selectedItems = sender as ObservableCollection<Object>;

                if (selectedItems != null && selectedItems.Count > 0)
                {
                    selectedItems.CollectionChanged -= SelectedItems_CollectionChanged;

                    // the selected items will only be the keyless node (rootnode)
                    selectedItems.Clear();

                    selectedItems.CollectionChanged += SelectedItems_CollectionChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // In single mode only additions are published, using the first new item.
                HandleSelectionChange(e.NewItems, false);
            }
        }

        protected void DropDownTreeList1_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            if (IsDisposed)
                return;

            if (AllowMultiSelect)
            {
                DropDownTreeList dropdownTree = sender as DropDownTreeList;
                // In multi mode the closed drop-down shows a summary item carrying the joined
                // label. The type check stops a loop, because setting SelectedItem raises
                // SelectionChanged again.
                if (dropdownTree != null && !(dropdownTree.SelectedItem is MultiSelectionTreeListDataItem))
                {
                    dropdownTree.SelectedItem = new MultiSelectionTreeListDataItem { Label = SelectedLabel };
                }
            }
            else
            {
                HandleSelectionChange(e.AddedItems, false);
            }
        }

        protected void HandleSelectionChange(IEnumerable selectedItems, bool multi)
        {
            // Events that arrive before any data has loaded are ignored.
            if (treeData == null)
                return;
            
            stateCleared = false;

            if (selectedItems != null)
            {
                if (multi)
                {
                    // Collects the key string of every node in the collection, whether branch or
                    // leaf.
                    List<string> selectedKeys = new List<string>();
                    TreeListDataItem item;
                    foreach (object selectedItem in selectedItems)
                    {
                        if (selectedItem is TreeListDataItem)
                        {
                            item = (TreeListDataItem)selectedItem;
                            selectedKeys.Add(item.Key.ToString());
                        }
                    }
                    HandleSelectedItems(selectedKeys.ToArray());
                }
                else
                {
                    TreeListDataItem item;
                    string selectedKey;
                    IEnumerator firstItemEnumerator = selectedItems.GetEnumerator();
                    try
                    {
                        // Reads only the first item. An empty collection, or an enumerator that
                        // rejects Reset, ends in the catch and publishes nothing.
                        firstItemEnumerator.Reset();
                        firstItemEnumerator.MoveNext();

                        object firstItem = firstItemEnumerator.Current;

                        if (firstItem is TreeListDataItem)
                        {
                            item = (TreeListDataItem)firstItem;
                            selectedKey = ((item == selectAllItem) ? SelectAllIndicator : item.Key.ToString());
                            HandleSelectedItem(selectedKey);
                        }
                    }
                    catch { }
                }
            }
        }

        // keys will be the leaves only
        private void HandleSelectedItems(string[] selectedKeys)
        {
            // Turns checked or restored keys into the published outputs. If any key is null or
            // matches the all key after trimming, every leaf is selected.
            stateCleared = false;

            // With no keys, or before the tree exists, the method publishes empty leaf keys,
            // SelectNoneText and the all key.
            if (selectedKeys == null || selectedKeys.Length == 0 || treeNodes == null || rootNode == null)
            {
                SelectedStrings = new string[] { };
                SelectedLabel = SelectNoneText;
                SelectedKey = SelectAllIndicator;
                return;
            }

            if (selectedKeys.Any((key) => { return key == null || key.Trim() == SelectAllIndicator; })) // select all signal
            {
                // select all the void leaf nodes
                List<TreeListDataItem> list = new List<TreeListDataItem>();
                PopulateLeafNodes(rootNode, list);

                // convert the leaves into the proper string
                SelectedStrings = list.Select(leaf => (leaf.Key ?? "").ToString()).Where(key => !string.IsNullOrEmpty(key)).ToArray();

                // selected the rootnode
                SelectedLabel = SelectAllText;
                SelectedKey = SelectAllIndicator;
            }
            else
            {
                // Each known key expands to the leaves under its node. Keys [P, A], where P has
                // leaves A and B, give [A, B, A].
                List<TreeListDataItem> selectedDescendants = new List<TreeListDataItem>();
                TreeListDataItem node;
                foreach (string key in selectedKeys)
                {
                    node = null;
                    treeNodes.TryGetValue(key.ToString(), out node);
                    if (node != null)
                        PopulateLeafNodes(node, selectedDescendants);
                }

                List<TreeListDataItem> allLeaves = new List<TreeListDataItem>();
                PopulateLeafNodes(rootNode, allLeaves);

                // Intersecting with the root's leaves keeps only reachable leaves, in the root's
                // leaf order and without duplicates, so [A, B, A] becomes [A, B].
                List<TreeListDataItem> selectedLeaves = allLeaves.Intersect(selectedDescendants).ToList();

                List<TreeListDataItem> descendantRootNodes = new List<TreeListDataItem>();
                // Collects the topmost nodes whose leaves are all selected. P fully selected plus
                // leaf C from another branch gives the label "P,C" (from their labels); if every
                // leaf is selected, the root qualifies and its label is used.
                PopulateLabelNodes(rootNode, descendantRootNodes, selectedLeaves);

                SelectedStrings = selectedLeaves.Select(leaf => (leaf.Key ?? "").ToString()).Where(key => !string.IsNullOrEmpty(key)).ToArray();
                SelectedLabel = string.Join(",", descendantRootNodes.Select(labelNode => (labelNode.Label ?? "").ToString()));
                // The first selected leaf key, or null when no known key was given.
                SelectedKey = SelectedStrings.FirstOrDefault();

                if (this.AllowMultiSelect && this.HierarchyTreeList is DropDownTreeList)
                {
                    (this.HierarchyTreeList as DropDownTreeList).SelectedItem = new MultiSelectionTreeListDataItem { Label = SelectedLabel };
                }
            }
        }

        private void HandleSelectedItem(string selectedKey)
        {
            stateCleared = false;

            // A null key, the all key, or no tree yet all select every leaf.
            if (selectedKey == null || selectedKey.Trim() == SelectAllIndicator || treeNodes == null) // select all signal
            {
                // select all the void leaf nodes
                List<TreeListDataItem> list = new List<TreeListDataItem>();
                if (rootNode != null)
                    PopulateLeafNodes(rootNode, list);

                // convert the leaves into the proper string
                SelectedStrings = list.Select(leaf => (leaf.Key ?? "").ToString()).Where(key => !string.IsNullOrEmpty(key)).ToArray();

                // selected the rootnode
                SelectedLabel = SelectAllText;
                SelectedKey = SelectAllIndicator;
            }
            else
            {
                TreeListDataItem node = null;
                treeNodes.TryGetValue(selectedKey.ToString(), out node);
                // For an unknown key the method returns and leaves the outputs as they were.
                if (node == null)
                    return;
                List<TreeListDataItem> list = new List<TreeListDataItem>();
                // A leaf gives just itself, so selecting leaf A publishes ["A"] with A's label; a
                // branch gives all its leaves. Unlike the all branch, empty keys are not filtered
                // out here.
                PopulateLeafNodes(node, list);

                SelectedStrings = list.Select(leaf => (leaf.Key ?? "").ToString()).ToArray();
                SelectedLabel = node.Label;
                SelectedKey = (node.Key ?? "").ToString();
            }
        }

        private void PopulateLeafNodes(TreeListDataItem node, IList<TreeListDataItem> leafNodes)
        {
            // A node without children counts as its own leaf, so a root with no children gives
            // [root].
            if (node.Children.Count == 0)
            {
                leafNodes.Add(node);
            }
            else
            {
                foreach (TreeListDataItem child in node.Children)
                {
                    PopulateLeafNodes(child, leafNodes);
                }
            }
        }

        private void PopulateLabelNodes(TreeListDataItem node, List<TreeListDataItem> labelNodes, List<TreeListDataItem> leafNodes)
        {
            // Adds the node and stops descending when every one of its leaves is in leafNodes;
            // otherwise it tries each child.
            List<TreeListDataItem> leaves = new List<TreeListDataItem>();
            PopulateLeafNodes(node, leaves);
            if (leafNodes.Intersect(leaves).Count() == leaves.Count)
            {
                labelNodes.Add(node);
            }
            else
            {
                foreach (TreeListDataItem child in node.Children)
                {
                    PopulateLabelNodes(child, labelNodes, leafNodes);
                }
            }
        }


        #region need to deal with caching the schema and data for filter + nav because the actual filtered table can be dependent on an element that has not been evaluated/is not included in the parent command

        // Filtered Table Column Names (e.g. "ReportingAccountingPeriodYearWeekNumber", "YearWeekCode")
        Collection<string> filteredTableColumnNames = new Collection<string>();
        public Collection<string> FilteredTableColumnNames
        {
            get
            {
                // Reading the property merges pending simulated targets into the collection first.
                GetFilteredTableColumnNamesIncludingSimulated();
                return filteredTableColumnNames;
            }
            set
            {
                filteredTableColumnNames = value;
                // Replaces the collection and publishes it as FilterTargets.
                FilterTargets = value;

                // simulated target detection is to solve the initialzation timing of our datasources and the filter navigator dependency/target
                // need to clear out simulated targets after DESERIALIZTION if the targets have been set; by setting this we'll never need to check the simulated targets when the TargetColumns are set
                if (DataProvider != null && DataProvider.Deserializing)
                {
                    // Targets set during deserialization take priority: pending simulated targets
                    // are dropped so later reads do not add them.
                    for (var i = 0; i < targetsForSimulatedTables.Length; i++)
                        targetsForSimulatedTables[i] = null;
                }
            }
        }

        private void GetFilteredTableColumnNamesIncludingSimulated()
        {
            // Skipped while deserializing. Otherwise each pending "filteredTable:targetColumn"
            // entry is checked; the part of targetColumn before the first '.' names its table.
            if (!DataProvider.Deserializing)
            {
                for (var i = 0; i < targetsForSimulatedTables.Length; i++)
                {
                    if (targetsForSimulatedTables[i] != null)
                    {
                        var parts = targetsForSimulatedTables[i].Split(':');
                        var filteredTable = parts[0];
                        var filterTargetColumn = parts[1];

                        parts = filterTargetColumn.Split('.');
                        var filterTargetTable = parts[0];

                        // An entry is applied when its table equals this element's first schema
                        // table, the column is not yet listed and the provider has the target
                        // table. For example, "T1:Src.Col" adds "Src.Col". Applied slots are
                        // cleared; the others wait for a later read.
                        if (filteredTable == Schema.Items[0].TableName && !filteredTableColumnNames.Contains(filterTargetColumn) && DataProvider.ContainsGenericTable(filterTargetTable))
                        {
                            filteredTableColumnNames.Add(filterTargetColumn);
                            targetsForSimulatedTables[i] = null;
                        }
                    }
                }
            }
        }

        public Type FilteredColumnType
        {
            get
            {
                // Follows the Keys item to its first table and splits the UI descriptor on '.' as
                // "tableId.column". With descriptor "T.Col" and a table whose Id is T, the result
                // is Col's ValueType.
                var keysSchemaItem = this.Schema["Keys"];
                if (keysSchemaItem != null)
                {
                    var tableNames = keysSchemaItem.Input.TableNames();
                    if (tableNames.Length > 0)
                    {
                        DashboardDataProvider provider = DataProvider;
                        if (provider != null)
                        {
                            var filteredTable = provider.GetGenericTable(tableNames[0]);
                            if (filteredTable != null)
                            {
                                var uiDescriptorParts = (GetUIDescriptor(keysSchemaItem) ?? "").Split('.');
                                if (uiDescriptorParts.Length > 1 && filteredTable.Id == uiDescriptorParts[0])
                                {
                                    var column = filteredTable.GetColumnByName(uiDescriptorParts[1]);
                                    if (column != null)
                                    {
                                        return column.ValueType;
                                    }
                                }
                            }
                        }
                    }
                }

                // Any missing link in that chain gives Object.
                return typeof(Object);
            }
        }
        #endregion

        public virtual string SelectedValueString
        {
            // Subclasses may override this; the base returns an empty string.
            get { return ""; }
        }

        #region Serialization
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.SerializeProperties(rootNode);

            // Booleans are written as True or False and the enum by name, in the forms that
            // DeserializeProperties reads back.
            rootNode.SetAttribute("AllowMultiSelect", this.AllowMultiSelect.ToString());
            rootNode.SetAttribute("SelectAll", this.SelectAll.ToString());
            rootNode.SetAttribute("SelectAllText", this.SelectAllText);
            rootNode.SetAttribute("ShowIcons", this.ShowIcons.ToString());
            rootNode.SetAttribute("Structure", this.Structure.ToString());


            // The attribute is written only when there is at least one target; reading the
            // property also merges any pending simulated targets.
            if (FilteredTableColumnNames != null && FilteredTableColumnNames.Count > 0)
            {
                string strFilteredTableColumnNames = "";
                foreach (var ftcn in FilteredTableColumnNames)
                {
                    strFilteredTableColumnNames += ftcn + ",";
                }
                // The loop leaves a trailing comma, which is trimmed here: ["X","Y"] becomes
                // "X,Y".
                strFilteredTableColumnNames = strFilteredTableColumnNames.TrimEnd(new char[] { ',' });

                rootNode.SetAttribute("FilterTargets", strFilteredTableColumnNames);
            }
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.DeserializeProperties(rootNode);
            // Each assignment calls Refresh through its change handler. A missing SelectAll,
            // ShowIcons or Structure attribute makes the parse throw, while a missing
            // AllowMultiSelect falls back to false.
            this.SelectAll = Convert.ToBoolean(rootNode.GetAttribute("SelectAll"));
            this.SelectAllText = rootNode.GetAttribute("SelectAllText");
            this.ShowIcons = Convert.ToBoolean(rootNode.GetAttribute("ShowIcons"));
            this.Structure = (StructureType)Enum.Parse(typeof(StructureType), rootNode.GetAttribute("Structure"), true);
            this.AllowMultiSelect = !string.IsNullOrEmpty(rootNode.GetAttribute("AllowMultiSelect")) && Convert.ToBoolean(rootNode.GetAttribute("AllowMultiSelect"));

            if (DeserializeSchema)
            {
                // Targets are restored only when DeserializeSchema is set; the comma split
                // reverses SerializeProperties. During deserialization the setter also clears
                // pending simulated targets.
                string filterTargets = rootNode.GetAttribute("FilterTargets"); // value = "DataSource1@Table.COLUMN,DataPart1-SQL-1"
                if (!string.IsNullOrEmpty(filterTargets))
                    FilteredTableColumnNames = new Collection<string>(filterTargets.Split(','));
            }
        }

        /// <summary>
        /// List puts every record directly under the root with zero indent; Tree nests records by
        /// parent key and uses INDENT.
        /// </summary>
        public enum StructureType
        {
            List,
            Tree
        };

        #endregion
    }
}
