/*
 * Drives a selection filter shown either as a drop-down tree list or as a plain tree list,
 * whichever form factor the host currently displays. Each list reports itself through ListLoaded
 * or through a form-factor change, which stores it in HierarchyTreeList, hooks its selection and
 * check events and lets the styling code act on it. Refresh rebuilds the schema of key,
 * parent-key, label and table inputs at once, then queues a single DoRefresh that restyles the
 * list, connects to the data provider and reloads the tree. The refreshScheduled flag and the
 * IsDisposed checks are the shared state that gate this sequence.
 */
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using System.Windows.Controls;
using System.Windows;
using ComponentArt.Win.DataVisualization;
using System;

namespace Velrania.Gallery
{
    /// <summary>
    /// Interaction logic for SelectionList.xaml
    /// </summary>
    public sealed partial class SelectionList : Velrania.Gallery.FilterNavigator
    {
        public SelectionList()
        {
            InitializeComponent();

            // The constructor only builds the XAML tree and subscribes; the first Refresh happens
            // when the control is loaded.
            Loaded += SelectionList_Loaded;
        }

        /// <summary>
        /// Every Loaded event, including one raised again after the control is removed and re-added
        /// to the visual tree, triggers a full refresh unless the control has been disposed.
        /// </summary>
        void SelectionList_Loaded(object sender, RoutedEventArgs e)
        {

            if (IsDisposed)
                return;

            Refresh();
        }

        /// <summary>
        /// Set by Refresh when DoRefresh is queued and cleared at the start of DoRefresh, so any
        /// number of Refresh calls before the queued method runs yield only one DoRefresh.
        /// </summary>
        bool refreshScheduled;

        protected override void OnDashboardStyleChanged()
        {
            if (IsDisposed)
                return;

            base.OnDashboardStyleChanged();
            // Restyling waits until a list has been attached by ListLoaded or by a form-factor
            // change, because UpdateStyles casts HierarchyTreeList and uses it directly.
            if (HierarchyTreeList != null)
                UpdateStyles();
        }

        /// <summary>
        /// Applies DashboardStyle colours, check-box mode, indentation and optional icons to
        /// whichever list is current. The drop-down and the plain list are separate classes, so
        /// each setting is written once per type; only the drop-down gets a Background. Both
        /// branches end by clearing and restoring the selected item.
        /// </summary>
        private void UpdateStyles()
        {
            // Nothing is changed when there is no style to copy from or when the element renders
            // remotely; the list then keeps its previous settings.
            if (DashboardStyle == null || IsRemoteRendered)
                return;

            // update the styles when the dashboard style is changed
            string foregroundColorString = GetPanelForegroundColor().ToString();
            // The drop-down branch returns before the TreeList code below, where the "as TreeList"
            // casts would give null for a drop-down.
            if (HierarchyTreeList is DropDownTreeList)
            {
                (HierarchyTreeList as DropDownTreeList).ShowCheckBoxes = AllowMultiSelect;

                // With Accent off the normal panel and selection brushes are used; with Accent on,
                // their Accent counterparts. The icon templates are the same in both cases.
                if (!Accent)
                {

                    (HierarchyTreeList as DropDownTreeList).Background = DashboardStyle.PanelBackground;
                    (HierarchyTreeList as DropDownTreeList).ItemSelectedBackground = DashboardStyle.SelectedBackground;
                    (HierarchyTreeList as DropDownTreeList).ItemSelectedForeground = DashboardStyle.SelectedForeground;
                    // Icons are built by parsing XAML text on every call, with the string form of
                    // the panel foreground colour spliced into each Fill, so the icons follow that
                    // colour after a style change. The non-leaf template is 32 by 17 and the leaf
                    // template 23 by 17, both drawn with an 8-pixel left margin; with ShowIcons
                    // off both templates are set to null.
                    if (ShowIcons)
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                                "<Grid Width=\"32\" Height=\"17\">" +
                                    "<Path Margin=\"8,0,0,0\" Opacity=\"0.35\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z\" />" +
                                    "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z\" />" +
                                "</Grid></DataTemplate>");
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                                "<Grid Width=\"23\" Height=\"17\">" +
                                    "<Rectangle Margin=\"8,0,0,0\" RadiusX=\"1\" RadiusY=\"1\" StrokeThickness=\"0\" Fill=\"" + foregroundColorString + "\" Opacity=\"0.35\" />" +
                                    "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z\" />" +
                                "</Grid></DataTemplate>");
                    }
                    else
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate = null;
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate = null;
                    }

                }
                else
                {
                    (HierarchyTreeList as DropDownTreeList).Background = DashboardStyle.AccentPanelBackground;
                    (HierarchyTreeList as DropDownTreeList).ItemSelectedBackground = DashboardStyle.AccentSelectedBackground;
                    (HierarchyTreeList as DropDownTreeList).ItemSelectedForeground = DashboardStyle.AccentSelectedForeground;
                    // Same icon templates as the non-accent branch; only the brushes set above
                    // differ.
                    if (ShowIcons)
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                                "<Grid Width=\"32\" Height=\"17\">" +
                                    "<Path Margin=\"8,0,0,0\" Opacity=\"0.35\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z\" />" +
                                    "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z\" />" +
                                "</Grid></DataTemplate>");
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                                "<Grid Width=\"23\" Height=\"17\">" +
                                    "<Rectangle Margin=\"8,0,0,0\" RadiusX=\"1\" RadiusY=\"1\" StrokeThickness=\"0\" Fill=\"" + foregroundColorString + "\" Opacity=\"0.35\" />" +
                                    "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z\" />" +
                                "</Grid></DataTemplate>");
                    }
                    else
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate = null;
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate = null;
                    }
                }

                // Reading the item through "as TreeListDataItem" gives null for any other kind of
                // selected value, so only a TreeListDataItem selection is restored. The property
                // is assigned null and then the same item, leaving that item selected after the
                // new brushes and templates are in place.
                var si = (HierarchyTreeList as DropDownTreeList).SelectedItem as TreeListDataItem;
                (HierarchyTreeList as DropDownTreeList).SelectedItem = null;
                (HierarchyTreeList as DropDownTreeList).SelectedItem = si;
                return;
            }
            (HierarchyTreeList as TreeList).ShowCheckBoxes = AllowMultiSelect;
            (HierarchyTreeList as TreeList).Indent = Structure == StructureType.List ? 0 : INDENT;

            // The indent set just above follows Structure: Flat gives 0 so all items line up at
            // the left, any other structure gives 20. The accent choice below then picks the
            // selection brushes as in the drop-down branch.
            if (!Accent)
            {
                (HierarchyTreeList as TreeList).ItemSelectedBackground = DashboardStyle.SelectedBackground;
                (HierarchyTreeList as TreeList).ItemSelectedForeground = DashboardStyle.SelectedForeground;
                // Same two parsed icon templates as the drop-down uses, coloured with the panel
                // foreground string.
                if (ShowIcons)
                {
                    (HierarchyTreeList as TreeList).NonLeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                            "<Grid Width=\"32\" Height=\"17\">" +
                                "<Path Margin=\"8,0,0,0\" Opacity=\"0.35\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z\" />" +
                                "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z\" />" +
                            "</Grid></DataTemplate>");
                    (HierarchyTreeList as TreeList).LeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                            "<Grid Width=\"23\" Height=\"17\">" +
                                "<Rectangle Margin=\"8,0,0,0\" RadiusX=\"1\" RadiusY=\"1\" StrokeThickness=\"0\" Fill=\"" + foregroundColorString + "\" Opacity=\"0.35\" />" +
                                "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z\" />" +
                            "</Grid></DataTemplate>");
                }
                else
                {
                    (HierarchyTreeList as TreeList).NonLeafIconTemplate = null;
                    (HierarchyTreeList as TreeList).LeafIconTemplate = null;
                }
            }
            else
            {
                (HierarchyTreeList as TreeList).ItemSelectedBackground = DashboardStyle.AccentSelectedBackground;
                (HierarchyTreeList as TreeList).ItemSelectedForeground = DashboardStyle.AccentSelectedForeground;
                // Accent variant; the templates are identical and only the selection brushes above
                // differ.
                if (ShowIcons)
                {
                    (HierarchyTreeList as TreeList).NonLeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                            "<Grid Width=\"32\" Height=\"17\">" +
                                "<Path Margin=\"8,0,0,0\" Opacity=\"0.35\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z\" />" +
                                "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z\" />" +
                            "</Grid></DataTemplate>");
                    (HierarchyTreeList as TreeList).LeafIconTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(
                        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                            "<Grid Width=\"23\" Height=\"17\">" +
                                "<Rectangle Margin=\"8,0,0,0\" RadiusX=\"1\" RadiusY=\"1\" StrokeThickness=\"0\" Fill=\"" + foregroundColorString + "\" Opacity=\"0.35\" />" +
                                "<Path Margin=\"8,0,0,0\" Opacity=\"0.75\" Fill=\"" + foregroundColorString + "\" Data=\"F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z\" />" +
                            "</Grid></DataTemplate>");
                }
                else
                {
                    (HierarchyTreeList as TreeList).NonLeafIconTemplate = null;
                    (HierarchyTreeList as TreeList).LeafIconTemplate = null;
                }
            }
            // Same clear-and-restore of the selection as in the drop-down branch, again keeping
            // only a TreeListDataItem.
            var si2 = (HierarchyTreeList as TreeList).SelectedItem as TreeListDataItem;
            (HierarchyTreeList as TreeList).SelectedItem = null;
            (HierarchyTreeList as TreeList).SelectedItem = si2;

        }

        /// <summary>
        /// Runs the base refresh and rebuilds the schema immediately, while styling, the provider
        /// connection and the data reload are deferred to DoRefresh.
        /// </summary>
        internal override void Refresh()
        {

            if (IsDisposed)
                return;

            base.Refresh();

            PopulateGESchema();

            // Only the first Refresh since the last DoRefresh queues it; later calls just rebuild
            // the schema. For example, three Refresh calls in a row queue one DoRefresh.
            if (!refreshScheduled)
            {
                refreshScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefresh);
            }
        }

        /// <summary>
        /// The flag is cleared before any work, so a Refresh raised while styling, connecting or
        /// reloading queues another pass instead of being dropped. Styles are applied to the
        /// current list first, and the provider is connected before the tree data is reloaded. Any
        /// exception from these steps is caught here and goes no further, and the steps after it do
        /// not run.
        /// </summary>
        void DoRefresh()
        {
            if (IsDisposed)
                return;
            try
            {
                refreshScheduled = false;
                if (HierarchyTreeList != null)
                    UpdateStyles();

                ConnectToDataProvider(); 

                ReloadTreeData();
            }
            catch { }
        }

        /// <summary>
        /// Schema items for keys, parent keys, labels and the input table. PopulateGESchema creates
        /// them and reuses the same objects on every rebuild; parentKeysSchemaItem stays null until
        /// the structure is Tree.
        /// </summary>
        Velrania.Runtime.DashboardElementSchemaItem keysSchemaItem;
        Velrania.Runtime.DashboardElementSchemaItem parentKeysSchemaItem;
        Velrania.Runtime.DashboardElementSchemaItem labelsSchemaItem;
        Velrania.Runtime.DashboardElementSchemaItem tableSchemaItem;

        /// <summary>
        /// These getters return the fields as they stand, so they give null before PopulateGESchema
        /// has run with a data provider.
        /// </summary>
        internal override DashboardElementSchemaItem KeysSchemaItem
        {
            get { return keysSchemaItem; }
        }

        /// <summary>
        /// Every read clears Input on the table item before returning it, so callers always receive
        /// it with no input. Reading it before PopulateGESchema has created the item dereferences
        /// null and throws.
        /// </summary>
        internal override DashboardElementSchemaItem TableSchemaItem
        {
            get {
                tableSchemaItem.Input = null;
                return tableSchemaItem; 
            }
        }

        internal override DashboardElementSchemaItem LabelsSchemaItem
        {
            get { return labelsSchemaItem; }
        }

        internal override DashboardElementSchemaItem ParentKeysSchemaItem
        {
            get { return parentKeysSchemaItem; }
        }

        /// <summary>
        /// Shared Loaded handler for both form factors. Handlers are removed before being added, so
        /// a list that loads again does not gain a second subscription. Check changes are hooked
        /// only when multi-select is on at load time; selection changes come from SelectedItems for
        /// the plain list and from the SelectionChanged event for the drop-down. The tree data is
        /// then reloaded for whichever list just loaded.
        /// </summary>
        void ListLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TreeList)
            {
                HierarchyTreeList = sender as TreeList;
                if (HierarchyTreeList == null)
                    return;
                if (AllowMultiSelect)
                {
                    (HierarchyTreeList as TreeList).CheckedItems.CollectionChanged -= CheckedItems_CollectionChanged;
                    (HierarchyTreeList as TreeList).CheckedItems.CollectionChanged += CheckedItems_CollectionChanged;
                }
                (HierarchyTreeList as TreeList).SelectedItems.CollectionChanged -= SelectedItems_CollectionChanged;
                (HierarchyTreeList as TreeList).SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;
            }
            else if (sender is DropDownTreeList)
            {
                HierarchyTreeList = sender as DropDownTreeList;
                if (HierarchyTreeList == null)
                    return;
                if (AllowMultiSelect)
                {
                    (HierarchyTreeList as DropDownTreeList).CheckedItems.CollectionChanged -= CheckedItems_CollectionChanged;
                    (HierarchyTreeList as DropDownTreeList).CheckedItems.CollectionChanged += CheckedItems_CollectionChanged;
                }
                (HierarchyTreeList as DropDownTreeList).SelectionChanged -= DropDownTreeList1_SelectionChanged;
                (HierarchyTreeList as DropDownTreeList).SelectionChanged += DropDownTreeList1_SelectionChanged;
            }
            ReloadTreeData();
        }

        /// <summary>
        /// Keeps the drop-down 20 pixels narrower than its host grid; for example a 300-pixel grid
        /// gives a 280-pixel drop-down. The plain list is not resized here.
        /// </summary>
        private void FormFactor1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsDisposed || IsRemoteRendered)
                return;

            if (HierarchyTreeList is DropDownTreeList)
            { 
                var sl = HierarchyTreeList as DropDownTreeList;
                if (sl != null)
                    sl.Width = (sender as Grid).ActualWidth - 20;
            }
        }

        /// <summary>
        /// Guards the one-time creation of the keys, labels and table schema items in
        /// PopulateGESchema.
        /// </summary>
        bool schemaItemsCreated;

        /// <summary>
        /// When the host switches form factors, finds the list inside the new form, makes it
        /// current and restyles it.
        /// </summary>
        private void MultiFormFactorContentControl_FormFactorChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
                return;

            var x = (e as FormFactorChangedEventArgs).NewFormFactor.Content;
            // Walks down through ContentControl content and the first child of each Panel until it
            // reaches a TreeList or DropDownTreeList; the element found becomes HierarchyTreeList.
            while (!(x is TreeList) && !(x is DropDownTreeList))
            {
                if (x is ContentControl)
                    x = (x as ContentControl).Content;
                else if (x is Panel)
                    x = (x as Panel).Children[0];
            }
            HierarchyTreeList = x;
            UpdateStyles();
        }

        /// <summary>
        /// Rebuilds the element schema in a fixed order: Keys, then ParentKeys only for a Tree
        /// structure, then Labels, then the hidden InputTable. It does nothing while there is no
        /// data provider.
        /// </summary>
        public override void PopulateGESchema()
        {
            if (IsDisposed || DataProvider == null)
                return;

            // Keys, Labels and InputTable are created once and kept, so an Input assigned to them
            // later survives every rebuild.
            if (!schemaItemsCreated)
            {

                // Keys takes key columns of a hierarchy table with no aggregation allowed, and
                // starts on SimulatedDataManager.SimulatedHierarchyTableItemKey until another
                // input is set.
                keysSchemaItem = new Velrania.Runtime.DashboardElementSchemaItem
                 {
                     Id = "Keys",
                     InputTableType = Velrania.Runtime.InputTableKind.CategorialTable,
                     InputFieldType = Velrania.Runtime.InputColumnKind.StringField,
                     InputColumnCollectionKind = Velrania.Runtime.InputColumnCollectionKind.SingleColumn,
                     AvailableAggregationRules = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                     AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                     Input = SimulatedDataManager.SimulatedHierarchyTableItemKey
                 };

                // Labels also uses the key column kind, is marked SharesTableWithLeadingItem, and
                // starts on the simulated label column.
                labelsSchemaItem = new Velrania.Runtime.DashboardElementSchemaItem
                 {
                     Id = "Labels",
                     InputTableType = Velrania.Runtime.InputTableKind.CategorialTable,
                     InputFieldType = Velrania.Runtime.InputColumnKind.StringField,
                     InputColumnCollectionKind = Velrania.Runtime.InputColumnCollectionKind.SingleColumn,
                     SharesTableWithLeadingItem = true,
                     AvailableAggregationRules = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                     AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                     Input = SimulatedDataManager.SimulatedHierarchyTableLabel
                 };

                // The table item has no input kind and is hidden from the designer.
                tableSchemaItem = new Velrania.Runtime.DashboardElementSchemaItem
                {
                    Id = "InputTable",
                    IsDesignerVisible = false
                };
                schemaItemsCreated = true;

            }

            // Clearing first makes each call replace the whole list, so repeated calls add no
            // duplicates and leaving the Tree structure drops ParentKeys.
            Schema.Items.Clear();

            Schema.Add(keysSchemaItem);

            if (Structure == StructureType.Tree)
            {

                // ParentKeys is kept in its field once obtained; otherwise it is looked up in
                // Schema by Id, and only created with default settings when neither gives an item.
                if (parentKeysSchemaItem == null)
                {
                    parentKeysSchemaItem = Schema["ParentKeys"];
                }
                if (parentKeysSchemaItem == null)
                {
                    parentKeysSchemaItem = new Velrania.Runtime.DashboardElementSchemaItem
                     {
                         Id = "ParentKeys",
                         Description = "Parent Keys",
                         InputTableType = Velrania.Runtime.InputTableKind.CategorialTable,
                         InputFieldType = Velrania.Runtime.InputColumnKind.StringField,
                         InputColumnCollectionKind = Velrania.Runtime.InputColumnCollectionKind.SingleColumn,
                         SharesTableWithLeadingItem = true,
                         AvailableAggregationRules = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                         AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                         Input = SimulatedDataManager.SimulatedHierarchyTableParentItemKey
                     };
                }

                // match ParentKeys to Keys query
                if (parentKeysSchemaItem.Input.TableNames()[0] != keysSchemaItem.Input.TableNames()[0])
                {
                    // For example, if the first table name of Keys is "Regions" and ParentKeys
                    // names another table, the ParentKeys Input becomes "Regions", the bare table
                    // name.
                    parentKeysSchemaItem.Input = keysSchemaItem.Input.TableNames()[0];
                }
                // ParentKeys sits between Keys and Labels in the schema.
                Schema.Add(parentKeysSchemaItem);

            }

            Schema.Add(labelsSchemaItem);

            // InputTable is always added last, after every column item.
            Schema.Add(tableSchemaItem);


        }


    }
}
