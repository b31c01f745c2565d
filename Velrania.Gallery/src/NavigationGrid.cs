/*
 * Shows dashboard categories in a tree list or drop-down tree list and adds scorecard cells to
 * each row, comparing summed metric values with summed comparison values. Refresh builds the
 * schema items and then queues DoRefresh, which connects to the data provider, reloads the tree
 * and reapplies styles. LoadTreeData matches each tree node's key to data rows and attaches one
 * DeltaDataItem per column definition. BuildItemTemplate and Render then turn the same
 * ColumnDefinitions list into a row template and a header, so the order of that list ties data,
 * cells and titles together. The column settings are written to and read from the layout XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Gauges;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;

namespace Velrania.Gallery
{
    public sealed partial class NavigationGrid : FilterNavigator
    {
        /// <summary>
        /// Changing the accent brush refreshes the control and copies the new brush to the view
        /// model, through OnAccentBrushPropertyChanged.
        /// </summary>
        public readonly static DependencyProperty AccentBrushProperty = DependencyProperty.Register("AccentBrush", typeof(Brush), typeof(NavigationGrid), new PropertyMetadata(null, OnAccentBrushPropertyChanged));
        /// <summary>
        /// These three brushes are registered with no default value and no change callback, so
        /// setting them does not trigger a refresh.
        /// </summary>
        public readonly static DependencyProperty BadBrushProperty = DependencyProperty.Register("BadBrush", typeof(Brush), typeof(NavigationGrid), null);
        public readonly static DependencyProperty GoodBrushProperty = DependencyProperty.Register("GoodBrush", typeof(Brush), typeof(NavigationGrid), null);
        public readonly static DependencyProperty NeutralBrushProperty = DependencyProperty.Register("NeutralBrush", typeof(Brush), typeof(NavigationGrid), null);

        /// <summary>
        /// Header row shown above the tree list form factor. It is located by name in
        /// MultiFormFactorContentControl_FormFactorChanged and stays null until that handler has
        /// found it.
        /// </summary>
        private Grid HeaderGridElement;
        /// <summary>
        /// Widest label in pixels, measured at font size 14 during LoadTreeData. It sets the label
        /// column width in both the row template and the header.
        /// </summary>
        private double MaxLabelWidth;
        /// <summary>
        /// Deepest node depth, counted only for the tree structure. Render turns it into header
        /// width at 20 pixels per level, the same step as the TreeList indent set in UpdateStyles.
        /// </summary>
        private int MaxDepth;
        /// <summary>
        /// Backing value for InputData, the property registered by name with the data provider in
        /// ConnectToDataProvider.
        /// </summary>
        private object _inputData;
        /// <summary>
        /// Last descriptors received for the DataKeys and Keys schema items.
        /// ReactToSchemaItemChange compares each new descriptor with these to tell a real input
        /// change from the first assignment.
        /// </summary>
        private string DataInput;
        private string KeysInput;
        private DashboardElementSchemaItem keysSchemaItem;
        private DashboardElementSchemaItem parentKeysSchemaItem;
        private DashboardElementSchemaItem labelsSchemaItem;
        private DashboardElementSchemaItem tableSchemaItem;
        private DashboardElementSchemaItem dataKeysSchemaItem;
        private DashboardElementSchemaItem dataTableSchemaItem;
        /// <summary>
        /// Set once PopulateGESchema has built the schema items, so later calls reuse the same
        /// instances instead of creating new ones.
        /// </summary>
        private bool schemaItemsCreated;

        /// <summary>
        /// Width added to the header label column when icons are shown, so the header lines up with
        /// rows that start with an icon.
        /// </summary>
        private double LeafIconWidth = 18;
        /// <summary>
        /// Scorecard columns in display order. Cell i of every row binds to Data.Data[i], so this
        /// order must match the order in which LoadTreeData adds DeltaDataItems.
        /// </summary>
        public ObservableCollection<ScoreCardColumnDefinition> ColumnDefinitions = new ObservableCollection<ScoreCardColumnDefinition>();
        /// <summary>
        /// Names of the numeric columns of the data table. The same list instance is handed to
        /// every column definition and is cleared and refilled in place, so the definitions always
        /// see the current contents.
        /// </summary>
        public List<string> NumericFields = new List<string>();

        public NavigationGrid()
        {
            // The CollectionChanged handler is attached before the two default columns are added,
            // so those columns are also wired to cd_PropertyChanged and receive NumericFields.
            InitializeComponent();
            this.Loaded += NavigationGrid_Loaded;
            ColumnDefinitions.CollectionChanged += ColumnDefinitions_CollectionChanged;
            ColumnDefinitions.Add(new ScoreCardColumnDefinition() { ValueField = "Metric1", ComparisonField = "Comparison1", Title = "Status" });
            ColumnDefinitions.Add(new ScoreCardColumnDefinition() { ValueField = "Metric2", ComparisonField = "Comparison2", Title = "Trend" });
        }

        /// <summary>
        /// Null when the DataContext is not a NavigationGridViewModel, so callers must check the
        /// result.
        /// </summary>
        private NavigationGridViewModel ViewModel
        {
            get { return DataContext as NavigationGridViewModel; }
        }

        /// <summary>
        /// The view model starts with the control's current Title, SubTitle and AccentBrush. Later
        /// accent changes reach it through OnAccentBrushPropertyChanged.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            return new NavigationGridViewModel() { Title = Title, SubTitle = SubTitle, AccentBrush = AccentBrush };
        }

        #region Event Handlers

        /// <summary>
        /// Keeps every column wired and shared, and schedules one re-render on the dispatcher
        /// instead of rebuilding the template during the collection change.
        /// </summary>
        private void ColumnDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDisposed) { return; }
            // A Clear reports no OldItems, so cleared columns keep their handler. Only the current
            // columns are rewired by the loop below.
            if (e.OldItems != null)
            {
                foreach (ScoreCardColumnDefinition cd in e.OldItems)
                {
                    cd.PropertyChanged -= cd_PropertyChanged;
                }
            }
            foreach (ScoreCardColumnDefinition cd in ColumnDefinitions)
            {
                // The handler is removed before it is added, so columns that were already wired
                // are not subscribed twice.
                cd.PropertyChanged -= cd_PropertyChanged;
                cd.PropertyChanged += cd_PropertyChanged;
                cd.NumericFields = NumericFields;
            }
            ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(Render);
        }

        /// <summary>
        /// Any change notification for IsVisible removes the column, whatever its new value. The
        /// removal then runs ColumnDefinitions_CollectionChanged, which queues a re-render.
        /// </summary>
        void cd_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (IsDisposed) { return; }
            if (e.PropertyName == "IsVisible")
            {
                ColumnDefinitions.Remove(sender as ScoreCardColumnDefinition);
            }
        }

        /// <summary>
        /// Refresh runs again on every Loaded event.
        /// </summary>
        private void NavigationGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed) { return; }
            Refresh();
        }

        #endregion

        #region Public APIs

        public object InputData
        {
            get { return _inputData; }
            set { _inputData = value; }
        }

        public Brush AccentBrush
        {
            get { return (Brush)GetValue(AccentBrushProperty); }
            set { SetValue(AccentBrushProperty, value); }
        }

        /// <summary>
        /// Refresh runs before the view model is updated. When the DataContext is not a
        /// NavigationGridViewModel, only the refresh takes place.
        /// </summary>
        private static void OnAccentBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var fg = d as NavigationGrid;
            if (fg.IsDisposed) { return; }
            fg.Refresh();
            var vm = fg.ViewModel;

            if (vm != null)
                vm.AccentBrush = e.NewValue as Brush;
        }

        public Brush BadBrush
        {
            get { return GetValue(BadBrushProperty) as Brush; }
            set { SetValue(BadBrushProperty, value); }
        }

        public Brush GoodBrush
        {
            get { return GetValue(GoodBrushProperty) as Brush; }
            set { SetValue(GoodBrushProperty, value); }
        }

        public Brush NeutralBrush
        {
            get { return GetValue(NeutralBrushProperty) as Brush; }
            set { SetValue(NeutralBrushProperty, value); }
        }

        /// <summary>
        /// Styles are reapplied only once a list control has loaded. SetColors runs in both cases
        /// and may trigger a further Refresh through the AccentBrush change callback.
        /// </summary>
        protected override void OnDashboardStyleChanged()
        {
            if (IsDisposed) { return; }
            base.OnDashboardStyleChanged();
            if (HierarchyTreeList != null)
            {
                UpdateStyles();
            }
            SetColors();
        }

        /// <summary>
        /// The tree is reloaded and the template rebuilt, so labels and number formats pick up the
        /// new Language.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            if (IsDisposed) { return; }
            base.OnLanguageChanged();
            ReloadTreeData();
            Render();
        }

        /// <summary>
        /// Sets the list foreground from the panel theme and takes the accent from the palette.
        /// Nothing happens unless the dashboard style has a Palette.
        /// </summary>
        private void SetColors()
        {
            if (DashboardStyle == null ||
                !(DashboardStyle.Palette is Palette))
            {
                return;
            }

            Control c = HierarchyTreeList as Control;
            if (c != null && !IsRemoteRendered)
            {
                // The panel's foreground colour (white on a dark variant, black on any other), as
                // LoadTreeData gives the delta cells.
                c.Foreground = new SolidColorBrush(GetPanelForegroundColor());
            }
            // Takes the first data-point colour the palette gives for charting. Assigning it runs
            // OnAccentBrushPropertyChanged, which refreshes the control.
            AccentBrush = new SolidColorBrush((DashboardStyle.Palette as Palette).GetColors("Charting", "DataPoints", 1)[0]);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the row template as XAML text and parses it. The row has one label column
        /// followed by one cell per column definition.
        /// </summary>
        private DataTemplate BuildItemTemplate()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<DataTemplate 
            xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
            xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
            xmlns:uc='using:Velrania.Gallery.UserControls'
            xmlns:d='http://schemas.microsoft.com/expression/blend/2008'
            xmlns:mc='http://schemas.openxmlformats.org/markup-compatibility/2006'
            >");
            // The label column is MaxLabelWidth + 10 wide. For example, an 80 pixel label and two
            // columns with DesiredWidth 60 give widths 90, 60 and 60.
            sb.Append("<Grid Height=\"25\" HorizontalAlignment=\"Left\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"" + (MaxLabelWidth + 10).ToString(CultureInfo.InvariantCulture) + "\" />");
            foreach (ScoreCardColumnDefinition cd in ColumnDefinitions)
            {
                sb.Append("<ColumnDefinition Width=\"" + Convert.ToString(cd.DesiredWidth, CultureInfo.InvariantCulture) + "\" />");
            }
            sb.Append("</Grid.ColumnDefinitions><TextBlock Text=\"{Binding Label}\" VerticalAlignment=\"Center\" TextTrimming=\"WordEllipsis\" />");

            // Each cell control is chosen from ColumnType. Any unmatched value, including null or
            // an empty string, falls back to FormattedNumber.
            for (int i = 0; i < ColumnDefinitions.Count; i++)
            {
                // metrics
                string elName = "FormattedNumber";
                if (ColumnDefinitions[i].ColumnType == "Delta Indicator") elName = "ScoreDeltaIndicator";
                else if (ColumnDefinitions[i].ColumnType == "Delta Arrow") elName = "ArrowDeltaIndicator";
                else if (ColumnDefinitions[i].ColumnType == "Delta Foreground") elName = "DeltaForeground";
                else if (ColumnDefinitions[i].ColumnType == "Delta Background") elName = "DeltaBackground";
                else if (ColumnDefinitions[i].ColumnType == "Progress Bar") elName = "ProgressBar";
                // Cell i binds to the i-th DeltaDataItem of the node's ScoreCardItem and sits in
                // grid column i + 1, because column 0 holds the label. The cell ignores hit
                // testing, so clicks reach the row.
                sb.Append("<uc:" + elName + " IsHitTestVisible=\"false\" DataContext=\"{Binding Data.Data[" + i + "]}\" Grid.Column=\"" + (i + 1) + "\" />");
            }

            sb.Append("</Grid></DataTemplate>");
            // XamlReader in WPF needs the clr-namespace form with an assembly name, so the using:
            // mapping is rewritten before parsing.
            sb.Replace("using:Velrania.Gallery.UserControls", "clr-namespace:Velrania.Gallery.UserControls;assembly=Velrania.Gallery");

            return System.Windows.Markup.XamlReader.Parse(sb.ToString()) as DataTemplate;
        }

        /// <summary>
        /// Returns the key unchanged, so header text such as "Category" is shown exactly as passed.
        /// </summary>
        public string GetLocalizedString(string key)
        {
            return key;
        }

        /// <summary>
        /// Reapplies the row template to whichever list control is active. For the tree list it
        /// also rebuilds the header so each header column sits over its cell column.
        /// </summary>
        private void Render()
        {
            // Nothing is rendered locally when the control is rendered remotely.
            if (IsRemoteRendered) { return; }
            if (HierarchyTreeList is DropDownTreeList)
            {
                (HierarchyTreeList as DropDownTreeList).ItemTemplate = BuildItemTemplate();
            }
            else if (HierarchyTreeList is TreeList)
            {
                (HierarchyTreeList as TreeList).ItemTemplate = BuildItemTemplate();

                // The header is rebuilt only if MultiFormFactorContentControl_FormFactorChanged
                // has found the header grid.
                if (HeaderGridElement != null)
                {
                    HeaderGridElement.ColumnDefinitions.Clear();
                    HeaderGridElement.Children.Clear();

                    // The header label column also covers the tree indent and the icon. For
                    // example, MaxLabelWidth 120, MaxDepth 2 and icons shown give 120 + 10 + 40 +
                    // 18 = 188 pixels.
                    HeaderGridElement.ColumnDefinitions.Add(new ColumnDefinition()
                    {
                        Width = new GridLength(MaxLabelWidth + 10 + (MaxDepth * 20) + (ShowIcons ? LeafIconWidth : 0), GridUnitType.Pixel)
                    });
                    HeaderGridElement.Children.Add(new TextBlock()
                    {
                        Text = GetLocalizedString("Category"),
                        Margin = new Thickness(3, 0, 0, 0),
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center
                    });

                    // One header column per definition, with the same DesiredWidth as the row
                    // template, titled with cd.Title.
                    foreach (ScoreCardColumnDefinition cd in ColumnDefinitions)
                    {
                        HeaderGridElement.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(cd.DesiredWidth, GridUnitType.Pixel)
                        });
                        var tb = new TextBlock()
                        {
                            Text = cd.Title,
                            FontSize = 14,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center
                        };
                        // Each title goes into the column just added, so titles follow the order
                        // of ColumnDefinitions.
                        Grid.SetColumn(tb, HeaderGridElement.ColumnDefinitions.Count - 1);
                        HeaderGridElement.Children.Add(tb);
                    }

                    (HierarchyTreeList as TreeList).HorizontallyScrolled -= TreeList_HorizontallyScrolled;
                    (HierarchyTreeList as TreeList).HorizontallyScrolled += TreeList_HorizontallyScrolled;
                }
            }
        }

        /// <summary>
        /// Keeps the header in step with horizontal scrolling. For example, an offset of 50 moves
        /// the header 50 pixels left, and the clip starts at x = 50 so the part moved past the left
        /// edge stays hidden.
        /// </summary>
        private void TreeList_HorizontallyScrolled(object sender, ComponentArt.Win.DataVisualization.Common.ScrollChangedEventArgs e)
        {
            if (HeaderGridElement != null)
            {
                HeaderGridElement.Margin = new Thickness(-1 * e.Value, 0, 0, 0);
                HeaderGridElement.Clip = new RectangleGeometry()
                {
                    Rect = new Rect(e.Value, 0, ActualWidth, HeaderGridElement.ActualHeight)
                };
            }
        }

        /// <summary>
        /// Returns the unconstrained width of the text at font size 14, the size used by the
        /// header, or 0 for null or empty text.
        /// </summary>
        private double MeasureString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return 0;
            }

            var tb = new TextBlock() { Text = s, FontSize = 14 };
            tb.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return tb.DesiredSize.Width;
        }

        /// <summary>
        /// Applies the dashboard style, selection mode and icon templates to the active list. It
        /// first calls Render, so the row template reflects the current columns.
        /// </summary>
        private void UpdateStyles()
        {
            if (DashboardStyle == null ||
                HierarchyTreeList == null ||
                IsRemoteRendered)
            {
                return;
            }
            // The panel foreground colour is turned into a string so it can be placed in the Fill
            // attributes of the icon templates parsed below.
            String iconColor = GetPanelForegroundColor().ToString();

            Render();

            // The drop-down branch also sets the background, taken from the accent or regular
            // panel style. Checkboxes appear only when multi-select is allowed.
            if (HierarchyTreeList is DropDownTreeList)
            {
                (HierarchyTreeList as DropDownTreeList).ShowCheckBoxes = AllowMultiSelect;

                if (!Accent)
                {
                    (HierarchyTreeList as DropDownTreeList).Background = DashboardStyle.PanelBackground;
                    (HierarchyTreeList as DropDownTreeList).ItemSelectedBackground = DashboardStyle.SelectedBackground;
                    (HierarchyTreeList as DropDownTreeList).ItemSelectedForeground = DashboardStyle.SelectedForeground;

                    // When icons are shown, separate templates are parsed for leaf and non-leaf
                    // nodes, filled with the panel foreground colour. When icons are hidden, both
                    // templates are cleared.
                    if (ShowIcons)
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""32"" Height=""17""><Path Margin=""8,0,0,0"" Opacity=""0.35"" Fill=""{0}"" Data=""F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""23"" Height=""17""><Rectangle Margin=""8,0,0,0"" RadiusX=""1"" RadiusY=""1"" StrokeThickness=""0"" Fill=""{0}"" Opacity=""0.35"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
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

                    if (ShowIcons)
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""32"" Height=""17""><Path Margin=""8,0,0,0"" Opacity=""0.35"" Fill=""{0}"" Data=""F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""23"" Height=""17""><Rectangle Margin=""8,0,0,0"" RadiusX=""1"" RadiusY=""1"" StrokeThickness=""0"" Fill=""{0}"" Opacity=""0.35"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
                    }
                    else
                    {
                        (HierarchyTreeList as DropDownTreeList).NonLeafIconTemplate = null;
                        (HierarchyTreeList as DropDownTreeList).LeafIconTemplate = null;
                    }
                }

                // Clearing the selected item and then restoring it makes the control apply the
                // selection again under the new brushes and templates.
                var currentSelectedItem = (HierarchyTreeList as DropDownTreeList).SelectedItem as TreeListDataItem;
                (HierarchyTreeList as DropDownTreeList).SelectedItem = null;
                (HierarchyTreeList as DropDownTreeList).SelectedItem = currentSelectedItem;
            }
            else
            {
                (HierarchyTreeList as TreeList).Indent = Structure == StructureType.List ? 0 : INDENT;
                (HierarchyTreeList as TreeList).ShowCheckBoxes = AllowMultiSelect;

                // The tree list only gets selection brushes. Its background is not set here.
                if (!Accent)
                {
                    (HierarchyTreeList as TreeList).ItemSelectedBackground = DashboardStyle.SelectedBackground;
                    (HierarchyTreeList as TreeList).ItemSelectedForeground = DashboardStyle.SelectedForeground;

                    if (ShowIcons)
                    {
                        (HierarchyTreeList as TreeList).NonLeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""32"" Height=""17""><Path Margin=""8,0,0,0"" Opacity=""0.35"" Fill=""{0}"" Data=""F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
                        (HierarchyTreeList as TreeList).LeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""23"" Height=""17""><Rectangle Margin=""8,0,0,0"" RadiusX=""1"" RadiusY=""1"" StrokeThickness=""0"" Fill=""{0}"" Opacity=""0.35"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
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

                    // Same icon templates as in the regular branch. Only the selection brushes
                    // differ between accent and regular panels.
                    if (ShowIcons)
                    {
                        (HierarchyTreeList as TreeList).NonLeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""32"" Height=""17""><Path Margin=""8,0,0,0"" Opacity=""0.35"" Fill=""{0}"" Data=""F1 M 11,3 L 11,0 L 0,0 L 0,17 L 19,17 L 19,3 L 11,3 Z"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 24,6 L 5,6 L 0,17 L 19,17 L 24,6 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
                        (HierarchyTreeList as TreeList).LeafIconTemplate =
                            XamlReader.Parse(string.Format(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Grid Width=""23"" Height=""17""><Rectangle Margin=""8,0,0,0"" RadiusX=""1"" RadiusY=""1"" StrokeThickness=""0"" Fill=""{0}"" Opacity=""0.35"" /><Path Margin=""8,0,0,0"" Opacity=""0.75"" Fill=""{0}"" Data=""F1 M 4,13 L 3,13 L 3,14 L 4,14 L 4,13 Z M 12,13 L 5,13 L 5,14 L 12,14 L 12,13 Z M 4,11 L 3,11 L 3,12 L 4,12 L 4,11 Z M 12,11 L 5,11 L 5,12 L 12,12 L 12,11 Z M 4,9 L 3,9 L 3,10 L 4,10 L 4,9 Z M 12,9 L 5,9 L 5,10 L 12,10 L 12,9 Z M 4,7 L 3,7 L 3,8 L 4,8 L 4,7 Z M 12,7 L 5,7 L 5,8 L 12,8 L 12,7 Z M 4,5 L 3,5 L 3,6 L 4,6 L 4,5 Z M 12,5 L 5,5 L 5,6 L 12,6 L 12,5 Z M 12,4 L 3,4 L 3,3 L 12,3 L 12,4 Z"" /></Grid></DataTemplate>"
                            , iconColor)) as DataTemplate;
                    }
                    else
                    {
                        (HierarchyTreeList as TreeList).NonLeafIconTemplate = null;
                        (HierarchyTreeList as TreeList).LeafIconTemplate = null;
                    }
                }

                // The same clear-and-restore step as in the drop-down branch, applied to the tree
                // list.
                var currentSelectedItem = (HierarchyTreeList as TreeList).SelectedItem as TreeListDataItem;
                (HierarchyTreeList as TreeList).SelectedItem = null;
                (HierarchyTreeList as TreeList).SelectedItem = currentSelectedItem;
            }
        }

        /// <summary>
        /// The schema is rebuilt right away, while connecting, loading and styling are deferred to
        /// the dispatcher through DoRefresh.
        /// </summary>
        internal override void Refresh()
        {
            if (IsDisposed) { return; }
            base.Refresh();

            PopulateGESchema();
            DispatcherQueue.Current.QueueMethod(DoRefresh);
        }

        /// <summary>
        /// Runs the deferred part of Refresh. Connect must come before the reload so InputData is
        /// registered first. Any exception in these steps is discarded.
        /// </summary>
        private void DoRefresh()
        {
            if (IsDisposed) { return; }
            try
            {
                ConnectToDataProvider();
                ReloadTreeData();
                UpdateStyles();
            }
            catch { }
        }

        /// <summary>
        /// Reloads the tree and rebuilds the template without reconnecting to the data provider.
        /// </summary>
        public void Evaluate()
        {
            ReloadTreeData();
            Render();
        }

        /// <summary>
        /// The base class handles the descriptor first, and then the control checks whether its key
        /// inputs changed.
        /// </summary>
        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            base.SetUIDescriptor(item, descriptor);
            ReactToSchemaItemChange(item, descriptor);
        }

        /// <summary>
        /// Refills NumericFields from the numeric columns of the data table. With no data provider
        /// the list is left as it is.
        /// </summary>
        private void UpdateNumericFields()
        {
            if (DataProvider == null) { return; }
            NumericFields.Clear();
            GenericTable dataTable = null;
            if (DataInput != null)
            {
                // The table name is the part of the descriptor before the first dot. For example,
                // "Sales.Amount" reads table "Sales".
                dataTable = DataProvider.GetGenericTable(DataInput.Split('.')[0]);
            }
            else if (dataKeysSchemaItem != null &&
                !string.IsNullOrEmpty(dataKeysSchemaItem.TableName))
            {
                dataTable = DataProvider.GetGenericTable(dataKeysSchemaItem.TableName);
            }
            if (dataTable != null)
            {
                foreach (string fieldName in dataTable.NumericColumns.Select(c => { return c.Name; }))
                {
                    NumericFields.Add(fieldName);
                }
            }
        }

        /// <summary>
        /// Tracks the last Keys and DataKeys descriptors. When either one is replaced by a
        /// different value, the columns are cleared and the numeric field list is rebuilt.
        /// </summary>
        public void ReactToSchemaItemChange(DashboardElementSchemaItem schemaItem, string descriptor)
        {
            try
            {
                if (IsDisposed) { return; }
                var inputChanged = false;
                if (schemaItem.Id == "Keys")
                {
                    // The first assignment is never counted as a change, because the old value is
                    // null. For example, null to "A" keeps the columns, while "A" to "B" clears
                    // them.
                    inputChanged = descriptor != KeysInput &&
                        KeysInput != null;
                    KeysInput = descriptor;
                }
                else if (schemaItem.Id == "DataKeys")
                {
                    inputChanged = descriptor != DataInput &&
                        DataInput != null;
                    DataInput = descriptor;
                }
                if (inputChanged)
                {
                    // Clearing raises CollectionChanged, which queues a re-render with no
                    // scorecard columns.
                    ColumnDefinitions.Clear();
                    UpdateNumericFields();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Registers InputData with the provider, fed by the filtered table of the DataKeys schema
        /// item. If the schema items have not been created yet, the failure is discarded along with
        /// any other exception.
        /// </summary>
        public override void ConnectToDataProvider()
        {
            if (IsDisposed) { return; }
            try
            {
                base.ConnectToDataProvider();
                DefineInputProperty("InputData", dataKeysSchemaItem.FilteredTableVE(true));
            }
            catch { }
        }

        /// <summary>
        /// Ignores its argument and loads the base tree from InputTable. It then attaches to every
        /// node a ScoreCardItem built from the data rows whose key matches the node key.
        /// </summary>
        protected override void LoadTreeData(IEnumerable ignore)
        {
            try
            {
                base.LoadTreeData(InputTable as IEnumerable);

                // The widths are reset on every load, so they reflect only the current labels.
                MaxLabelWidth = 0;
                MaxDepth = 0;

                if (InputData is GenericTable &&
                    (InputData != GenericTable.Empty) &&
                    HierarchyTreeList != null)
                {
                    // The selected key is saved before ItemsSource is replaced, so the same node
                    // can be selected again afterwards.
                    var currentSelectedKey = SelectedKey;

                    Brush foreground = new SolidColorBrush(GetPanelForegroundColor());

                    var dataTable = InputData as GenericTable;
                    var rows = dataTable.Rows as IEnumerable<object>;

                    // Data rows are matched to nodes through the first field named in the DataKeys
                    // input.
                    GenericPropertyInfo dataKeysPI = new GenericPropertyInfo(UtilsExt.FieldNames(dataKeysSchemaItem.Input)[0]);

                    IEnumerable<TreeListDataItem> treeNodes = GetNodesList();
                    if (treeNodes != null)
                    {
                        Palette palette = DashboardStyle != null ? DashboardStyle.Palette as Palette : Palette.GetPalette("VibrantA");

                        foreach (var treeNode in treeNodes)
                        {
                            // Nodes whose key is an empty string are skipped. They get no data and
                            // do not count toward label width or depth.
                            if (treeNode.Key is string && (string)treeNode.Key == "")
                            {
                                continue;
                            }
                            if (treeNode.Key != null)
                            {
                                MaxLabelWidth = Math.Max(MaxLabelWidth, MeasureString(treeNode.Label));
                                if (Structure == StructureType.Tree)
                                {
                                    MaxDepth = Math.Max(MaxDepth, treeNode.Depth);
                                }

                                // Matching uses string.Compare on the values as strings, so equal
                                // text matches case-sensitively.
                                IEnumerable<object> matchingRows = rows.Where(x => string.Compare(dataKeysPI.GetValue(x) as string, treeNode.Key as string) == 0);
                                if (matchingRows != null && matchingRows.Any())
                                {
                                    ScoreCardItem item = new ScoreCardItem();
                                    // The first three gauge colours of the palette stand for good,
                                    // bad and neutral status, in that order.
                                    Brush good = new SolidColorBrush(palette.GetColors("Gauges", "", 3)[0]);
                                    Brush bad = new SolidColorBrush(palette.GetColors("Gauges", "", 3)[1]);
                                    Brush neutral = new SolidColorBrush(palette.GetColors("Gauges", "", 3)[2]);

                                    // One DeltaDataItem is added per column, in column order,
                                    // which is the index the template binding Data.Data[i] relies
                                    // on.
                                    foreach (ScoreCardColumnDefinition cd in ColumnDefinitions)
                                    {
                                        GenericPropertyInfo dataValuesPI = new GenericPropertyInfo(cd.ValueField);
                                        GenericPropertyInfo dataComparisonsPI = new GenericPropertyInfo(cd.ComparisonField);

                                        // Only the exact text "Higher is Good" selects AtLeast.
                                        // Any other orientation, including null, selects AtLowest.
                                        ValueOrientation orientation = cd.ValueOrientation == "Higher is Good" ? ValueOrientation.Standard : ValueOrientation.Reversed;
                                        DeltaDataItem delta = new DeltaDataItem()
                                        {
                                            Value = matchingRows.Sum(x =>
                                            {
                                                return Convert.ToDouble(dataValuesPI.GetValue(x));
                                            }),
                                            Comparison = matchingRows.Sum(x =>
                                            {
                                                return Convert.ToDouble(dataComparisonsPI.GetValue(x));
                                            }),
                                            ValueOrientation = orientation,
                                            Foreground = foreground,
                                            NumberFormat = ComponentArt.Win.DataVisualization.Utils.NumberFormat.Auto,
                                            Language = Language
                                        };
                                        int status = delta.GetStatus();
                                        // A status of 1 gives the good brush, 0 the bad brush, and
                                        // any other status the neutral brush.
                                        delta.Brush = status == DeltaGaugeStatus.AheadOfTarget ? good : status == DeltaGaugeStatus.OnTarget ? bad : neutral;
                                        item.Data.Add(delta);
                                    }
                                    treeNode.Data = item;
                                }
                            }
                        }

                        if (!IsRemoteRendered)
                        {
                            // The first node is selected by default. A node whose key text equals
                            // the saved key takes its place.
                            TreeListDataItem newSelectedItem = treeNodes.FirstOrDefault();
                            if (currentSelectedKey != null)
                            {
                                foreach (var item in treeNodes)
                                {
                                    if (item.Key != null && item.Key.ToString() == currentSelectedKey.ToString())
                                    {
                                        newSelectedItem = item;
                                        break;
                                    }
                                }
                            }
                            // ItemsSource is set to null first, so the list rebinds even when the
                            // same node collection is assigned again.
                            if (HierarchyTreeList is TreeList)
                            {
                                (HierarchyTreeList as TreeList).ItemsSource = null;
                                (HierarchyTreeList as TreeList).ItemsSource = treeNodes;
                                (HierarchyTreeList as TreeList).SelectedItem = newSelectedItem;
                            }
                            else
                            {
                                (HierarchyTreeList as DropDownTreeList).ItemsSource = null;
                                (HierarchyTreeList as DropDownTreeList).ItemsSource = treeNodes;
                                (HierarchyTreeList as DropDownTreeList).SelectedItem = newSelectedItem;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// These expose the schema items that PopulateGESchema creates. They are null until it has
        /// run, and ParentKeys stays null unless the structure is Tree.
        /// </summary>
        internal override DashboardElementSchemaItem KeysSchemaItem { get { return keysSchemaItem; } }
        internal override DashboardElementSchemaItem TableSchemaItem { get { return tableSchemaItem; } }
        internal override DashboardElementSchemaItem LabelsSchemaItem { get { return labelsSchemaItem; } }
        internal override DashboardElementSchemaItem ParentKeysSchemaItem { get { return parentKeysSchemaItem; } }

        #endregion

        #region Control Event Handlers

        /// <summary>
        /// Both list controls in the XAML use this handler, so whichever one loads becomes
        /// HierarchyTreeList.
        /// </summary>
        private void ListLoaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed) { return; }
            if (sender is TreeList)
            {
                HierarchyTreeList = sender as TreeList;
                if (HierarchyTreeList == null) { return; }
                // Multi-select follows the checked items. Single select follows selection changes.
                // Handlers are removed before they are added, because Loaded can fire more than
                // once.
                if (AllowMultiSelect)
                {
                    (HierarchyTreeList as TreeList).CheckedItems.CollectionChanged -= CheckedItems_CollectionChanged;
                    (HierarchyTreeList as TreeList).CheckedItems.CollectionChanged += CheckedItems_CollectionChanged;
                }
                else
                {
                    (HierarchyTreeList as TreeList).SelectedItems.CollectionChanged -= SelectedItems_CollectionChanged;
                    (HierarchyTreeList as TreeList).SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;
                }
            }
            else if (sender is DropDownTreeList)
            {
                HierarchyTreeList = sender as DropDownTreeList;
                if (HierarchyTreeList == null) { return; }
                if (AllowMultiSelect)
                {
                    (HierarchyTreeList as DropDownTreeList).CheckedItems.CollectionChanged -= CheckedItems_CollectionChanged;
                    (HierarchyTreeList as DropDownTreeList).CheckedItems.CollectionChanged += CheckedItems_CollectionChanged;
                }
                else
                {
                    (HierarchyTreeList as DropDownTreeList).SelectionChanged -= DropDownTreeList1_SelectionChanged;
                    (HierarchyTreeList as DropDownTreeList).SelectionChanged += DropDownTreeList1_SelectionChanged;
                }
            }
            // The tree is reloaded now that a list control exists to receive it.
            ReloadTreeData();
        }

        /// <summary>
        /// Keeps the drop-down 20 pixels narrower than its grid. For example, a 300 pixel grid
        /// gives a 280 pixel drop-down.
        /// </summary>
        private void FormFactor1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsDisposed || IsRemoteRendered) { return; }
            if (HierarchyTreeList is DropDownTreeList)
            {
                var dropdown = HierarchyTreeList as DropDownTreeList;
                if (dropdown != null)
                {
                    dropdown.Width = (sender as Grid).ActualWidth - 20;
                }
            }
        }

        /// <summary>
        /// Finds the header grid and list control inside the new form factor, then reapplies styles
        /// to them.
        /// </summary>
        private void MultiFormFactorContentControl_FormFactorChanged(object sender, EventArgs e)
        {
            if (IsDisposed) { return; }
            var newFormFactor = e as ComponentArt.Win.DataVisualization.Common.FormFactorChangedEventArgs;
            var newContent = newFormFactor.NewFormFactor.Content;
            if (newContent is UIElement)
            {
                // A breadth-first walk reaches the header grid before the tree list below it. The
                // walk stops at the first list found.
                var items = ComponentArt.Win.DataVisualization.Utils.Visual.WalkVisualTreeBreadthFirst(newContent as UIElement);
                foreach (var ui in items)
                {
                    if (ui is Grid && (ui as Grid).Name == "HeaderGrid")
                    {
                        HeaderGridElement = ui as Grid;
                    }
                    else if (ui is TreeList || ui is DropDownTreeList)
                    {
                        HierarchyTreeList = ui;
                        break;
                    }
                }
            }
            UpdateStyles();
        }

        #endregion

        #region GE Interface

        /// <summary>
        /// Builds the input schema for the designer. Items are created only once and added to
        /// Schema in a fixed order: Keys, ParentKeys (tree only), Labels, InputTable, DataKeys,
        /// DataInputTable.
        /// </summary>
        public override void PopulateGESchema()
        {
            // Without a data provider nothing is built, so the schema items and the schema
            // accessors stay null.
            if (IsDisposed || DataProvider == null) { return; }
            if (!schemaItemsCreated)
            {
                keysSchemaItem = new DashboardElementSchemaItem()
                {
                    Id = "Keys",
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.AnyField,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    AggregationRule = AggregationKind.None,
                    AvailableAggregationRules = AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedHierarchyTableItemKey
                };
                labelsSchemaItem = new DashboardElementSchemaItem()
                {
                    Id = "Labels",
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.AnyField,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    SharesTableWithLeadingItem = true,
                    AvailableAggregationRules = AggregationKind.None,
                    AggregationRule = AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedHierarchyTableLabel
                };
                dataKeysSchemaItem = new DashboardElementSchemaItem()
                {
                    Id = "DataKeys",
                    Description = "Data Keys",
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.AnyField,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    AvailableAggregationRules = AggregationKind.None,
                    AggregationRule = AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedTimeTableFilterKeyValue
                };
                dataTableSchemaItem = new DashboardElementSchemaItem()
                {
                    Id = "DataInputTable",
                    IsDesignerVisible = false
                };
                tableSchemaItem = new DashboardElementSchemaItem()
                {
                    Id = "InputTable",
                    IsDesignerVisible = false
                };
                schemaItemsCreated = true;
            }

            Schema.Items.Clear();
            Schema.Add(keysSchemaItem);
            // Parent keys exist only for the tree structure. The item is created the first time it
            // is needed and kept for later calls.
            if (Structure == StructureType.Tree)
            {
                if (parentKeysSchemaItem == null)
                {
                    parentKeysSchemaItem = new DashboardElementSchemaItem()
                    {
                        Id = "ParentKeys",
                        Description = "Parent Keys",
                        InputTableType = InputTableKind.AnyTable,
                        InputFieldType = InputColumnKind.AnyField,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                        SharesTableWithLeadingItem = true,
                        AvailableAggregationRules = AggregationKind.None,
                        AggregationRule = AggregationKind.None,
                        Input = SimulatedDataManager.SimulatedHierarchyTableParentItemKey
                    };
                }
                Schema.Add(parentKeysSchemaItem);
            }
            Schema.Add(labelsSchemaItem);
            Schema.Add(tableSchemaItem);
            Schema.Add(dataKeysSchemaItem);
            Schema.Add(dataTableSchemaItem);

            // The numeric field list is refreshed whenever the schema is rebuilt, so the column
            // definitions see the current table's numeric columns.
            UpdateNumericFields();
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Writes the column definitions under one ColumnDefinitions element. With no columns,
        /// nothing is written.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed) { return; }
            base.SerializeProperties(rootNode);

            if (ColumnDefinitions != null &&
                ColumnDefinitions.Count > 0)
            {
                // A ColumnDefinitions element that is already present is removed first, so
                // repeated saves do not add a second copy.
                foreach (XmlNode child in rootNode.ChildNodes.Cast<XmlNode>().Where(n => n.Name == "ColumnDefinitions").ToList())
                {
                    rootNode.RemoveChild(child);
                }
                XmlElement ssds = rootNode.OwnerDocument.CreateElement("ColumnDefinitions");

                foreach (ScoreCardColumnDefinition cd in ColumnDefinitions)
                {
                    // Each element is named after the definition's runtime type.
                    var cdName = cd.GetType().Name;

                    XmlElement ssd = rootNode.OwnerDocument.CreateElement(cdName);

                    // Null properties are left out, so only properties that have a value are
                    // written as attributes.
                    if (cd.ColumnType != null)
                    {
                        ssd.SetAttribute("ColumnType", cd.ColumnType);
                    }
                    if (cd.ComparisonField != null)
                    {
                        ssd.SetAttribute("ComparisonField", cd.ComparisonField);
                    }
                    if (cd.StringFormat != null)
                    {
                        ssd.SetAttribute("StringFormat", cd.StringFormat);
                    }
                    if (cd.ValueField != null)
                    {
                        ssd.SetAttribute("ValueField", cd.ValueField);
                    }
                    if (cd.ValueOrientation != null)
                    {
                        ssd.SetAttribute("ValueOrientation", cd.ValueOrientation);
                    }
                    if (cd.Title != null)
                    {
                        ssd.SetAttribute("Title", cd.Title);
                    }

                    ssds.AppendChild(ssd);
                }
                rootNode.AppendChild(ssds);
            }
        }

        /// <summary>
        /// Rebuilds the column definitions from the layout XML. The defaults from the constructor
        /// are always cleared first, even if the XML has no columns.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed) { return; }
            base.DeserializeProperties(rootNode);

            ColumnDefinitions.Clear();
            XmlNodeList ssds = rootNode.GetElementsByTagName("ColumnDefinitions");
            // Columns are read only when there is exactly one ColumnDefinitions element. Otherwise
            // the control is left with no scorecard columns.
            if (ssds.Count == 1 && (ssds[0]) is System.Xml.XmlElement)
            {
                XmlElement ssds1 = (ssds[0]) as System.Xml.XmlElement;
                foreach (XmlNode node in ssds1.ChildNodes)
                {
                    XmlElement ssd = (node) as System.Xml.XmlElement;
                    if (ssd != null)
                    {
                        // A missing attribute comes back from GetAttribute as an empty string, not
                        // null. Each Add raises CollectionChanged, which queues another render.
                        ColumnDefinitions.Add(new ScoreCardColumnDefinition()
                        {
                            ColumnType = ssd.GetAttribute("ColumnType"),
                            ComparisonField = ssd.GetAttribute("ComparisonField"),
                            StringFormat = ssd.GetAttribute("StringFormat"),
                            ValueField = ssd.GetAttribute("ValueField"),
                            ValueOrientation = ssd.GetAttribute("ValueOrientation"),
                            Title = ssd.GetAttribute("Title")
                        });
                    }
                }
            }
        }

        #endregion
    }
}
