/*
 * Shows category totals as one bar series inside a form-factor host, with a no-data notice as the
 * fallback. PopulateGESchema builds the schema items once, rearranges them for the current
 * DisplayMode and then binds the DataSource input through ConnectToDataProvider. Evaluate reacts
 * to that input and calls Refresh, which coalesces repeated requests into one queued DoRefresh.
 * DoRefresh then picks a bar template from the form factor, sorts the reformatted rows and binds
 * them to the current chart. Changing DisplayMode reruns the whole schema step, and four display
 * settings round-trip through XML attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Xml;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Runtime;
using Parts;

namespace Velrania.Gallery
{
    public sealed partial class TotalsChart : TotalsChartBase, ICanEvaluate
    {
        public static readonly DependencyProperty DisplayModeProperty = DependencyProperty.Register( "DisplayMode", typeof( SummaryChartDataDisplayMode ), typeof( TotalsChart ), new PropertyMetadata( SummaryChartDataDisplayMode.ByColumns, new PropertyChangedCallback( OnDisplayModeChanged ) ) );
        
        /// <summary>
        /// These ids link the pieces together: the series descriptor points at the schema item with
        /// MainSeriesId, and the input name used in ConnectToDataProvider and Evaluate matches
        /// DataSourceId.
        /// </summary>
        public static string XCoordinateId = "XCoordinate";
        public static string MainSeriesId = "MainSeries";
        public static string CompSeriesId = "CompSeries";
        public static string DataSourceId = "DataSource";

        [UIProperty( "Data Structure" )]
        public SummaryChartDataDisplayMode DisplayMode
        {
            get { return ( SummaryChartDataDisplayMode )GetValue( DisplayModeProperty ); }
            set { SetValue( DisplayModeProperty, value ); }
        }

        /// <summary>
        /// The schema must be rebuilt before refreshing, because the input expression bound in
        /// ConnectToDataProvider depends on the mode.
        /// </summary>
        private static void OnDisplayModeChanged( DependencyObject o, DependencyPropertyChangedEventArgs e )
        {
            var chart = ( TotalsChart )o;
            if( chart.IsDisposed ) { return; }
            chart.PopulateGESchema();
            chart.Refresh();
        }

        private FormFactor FormFactor;
        private SeriesKind SeriesKind;

        /// <summary>
        /// The schema items are created only once, so later mode switches reuse the same instances
        /// and whatever fields and aggregation were set on them.
        /// </summary>
        private bool schemaObjectsBuilt = false;
        SeriesDescriptor mainSeriesDescriptor;
        DashboardElementSchemaItem xCoordinateItem;
        DashboardElementSchemaItem mainSeriesItem;
        DashboardElementSchemaItem dataSourceItem;
        /// <summary>
        /// This becomes true on the first defined input and is never reset here, so the no-data
        /// notice stays collapsed until some input has existed.
        /// </summary>
        private bool inputEverDefined = false;
        
        public TotalsChart()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CurrentXYChart is the first XYChart found inside the new form factor's content; if none
        /// is found, DoRefresh returns early.
        /// </summary>
        void MFFCC_FormFactorChanged( object sender, EventArgs e )
        {
            if( IsDisposed ) { return; }
            FormFactor = ( ( FormFactorChangedEventArgs )e ).NewFormFactor;

            this.CurrentXYChart = ( FormFactor.Content as DependencyObject ).GetFirstDescendantOfType( typeof( XYChart ) ) as XYChart;
            if( this.CurrentXYChart != null ) { CurrentXYChart.XAxis.Reversed = true; }
            Refresh();
        }

        public override ChartBase GetChart()
        {
            return CurrentXYChart;
        }

        public override void PopulateGESchema()
        {
            if( IsDisposed ) { return; }

            if( !schemaObjectsBuilt )
            {
                // SeriesSchemaItemId ties this bar descriptor to mainSeriesItem by id.
                mainSeriesDescriptor = new SeriesDescriptor() { SeriesSchemaItemId = MainSeriesId, SeriesStyle = "Bar" };
                xCoordinateItem = new DashboardElementSchemaItem() { Id = XCoordinateId, InputTableType = InputTableKind.CategorialTable, InputFieldType = InputColumnKind.StringField, InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn, Input = SimulatedDataManager.SimulatedCategoryTableRegion, AvailableAggregationRules = AggregationKind.None, Description = "Category Column" };
                mainSeriesItem = new DashboardElementSchemaItem() { Id = MainSeriesId, InputTableType = InputTableKind.CategorialTable, InputFieldType = InputColumnKind.NumericField, InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn, Input = SimulatedDataManager.SimulatedCategoryTableSalesComposite, AvailableAggregationRules = AggregationKind.Sum | AggregationKind.Avg | AggregationKind.Count | AggregationKind.Max | AggregationKind.Min, AggregationRule = AggregationKind.Sum, Description = "Main Series" };
                        dataSourceItem = new DashboardElementSchemaItem() { Id = DataSourceId, IsDesignerVisible = false };
                schemaObjectsBuilt = true;
            }

            // A fresh collection on each call keeps the single descriptor from being added twice
            // when the schema is rebuilt.
            this.SeriesDescriptors = new Collection<SeriesDescriptor>();
            SeriesDescriptors.Add( mainSeriesDescriptor );     

            Schema.Items.Clear();
            // ByRows puts the category column first and makes the series share its table, giving
            // the order category, series, data source. ByColumns leaves the category item out.
            if(DisplayMode == SummaryChartDataDisplayMode.ByRows)
            {
                Schema.Add(xCoordinateItem);
                mainSeriesItem.SharesTableWithLeadingItem = true;
            }else
            {
                mainSeriesItem.SharesTableWithLeadingItem = false;
            }
            Schema.Add(mainSeriesItem);
            Schema.Add( dataSourceItem );

            ConnectToDataProvider();
        }

        public override void ConnectToDataProvider()
        {
            if( DisplayMode == SummaryChartDataDisplayMode.ByColumns )
            {
                DefineInputProperty( "DataSource", mainSeriesItem.SummaryByColumnsVE() );
            }
            else
            {
                // This needs the category item to have at least one bound field, because its first
                // field name is what the rows are summarised by.
                DefineInputProperty( "DataSource", mainSeriesItem.SummaryByRowsVE( xCoordinateItem.FieldNames[ 0 ] ) );
            }
        }

        /// <summary>
        /// Defined input marks the chart as having had data and redraws it. Input that has just
        /// become undefined clears DataSource so the notice appears. Otherwise nothing happens.
        /// </summary>
        public void Evaluate()
        {
            if( IsInputDefined( "DataSource" ) )
            {
                inputEverDefined = true;
                Refresh();
            }
            else if( IsInputChangedSinceLastEvaluation( "DataSource" ) )
            {
                DataSource = null;
                Refresh();
            }
        }

        bool refreshScheduled = false;
        public override void Refresh()
        { //Consolidating other chart update calls here because changes to the chart based on
            //different change events can cause it to throw exceptions
            if( !refreshScheduled )
            {
                refreshScheduled = true;
                DispatcherQueue.Current.QueueMethod( new DispatcherQueue.QueuedMethod( DoRefresh ) );
            }
        }

        GenericTable dataSource;
        public GenericTable DataSource
        {
            get { return dataSource; }

            set
            {
                dataSource = value;

                // The longest annotation is recomputed on every assignment, including the null set
                // by Evaluate.
                FindTheLongestXAnnotation( dataSource );
            }
        }

        private void DoRefresh()
        {
            if( IsDisposed ) { return; }

            // The flag is cleared before drawing, so a Refresh requested during this pass queues a
            // new one. It stays set if the element is disposed.
            refreshScheduled = false;

            if( CurrentXYChart == null ) { return; }

            SetXAnnotationStyle();

            FindName("MyMFFCC");

            // A null or empty table hides the chart. In model-based runtime, HideChart leaves
            // visibility unchanged.
            if( DataSource.IsNullOrEmpty() )
            {
                HideChart( true );
                return;
            }
            else
            {
                HideChart( false );
                CurrentXYChart.XYChartMainArea.Clear();

                if( DataSource != GenericTable.Empty )
                {
                    // Only the form factor named Big gets annotated bars; any other one falls back
                    // to the plain Bar template.
                    bool big = ( FormFactor as FrameworkElement ).Name == "Big";

                    if( big )
                    {
                        barTemplateName = "HorizontalAnnotatedBar";
                        if( ShowPercentageTotals )
                        {
                            barTemplateName = "HorizontalAnnotatedBarWithPercent";
                        }
                    }
                    else
                    {
                        barTemplateName = "Bar";
                    }

                    // A new series is loaded from the shared template on each refresh. It is typed
                    // dynamic because the templates can produce different series types, so these
                    // property names are resolved at runtime.
                    dynamic child = ( TimeChartBase.SeriesTemplates[ barTemplateName ] as DataTemplate ).LoadContent();
                    child.PopupValueFormat = this.NumberFormat;
                    child.Label = "Value";
                    child.YPath = "Value";
                    child.ColorPath = "Color";

                    if( child is BarSeries )
                    {
                        var bar = child as BarSeries;
                        // The rectangle template is used for every bar template except plain
                        // HorizontalAnnotatedBar.
                        bar.UsesRectangleTemplate = ( BarTemplateName != "HorizontalAnnotatedBar" );
                    }
                    CurrentXYChart.XPath = "X";
                    CurrentXYChart.XYChartMainArea.Add( child );

                    // A numeric sort computes its order from the Value column of the raw table
                    // before reformatting; otherwise rows are ordered by their X field. In both
                    // cases Sort is applied to the reformatted rows.
                    if( Sorter.IsNumeric )
                    {
                        Sorter.ComputeNumericOrder( DataSource, "Value" );
                    }
                    else
                    {
                        Sorter.FieldName = "X";
                    }

                    IEnumerable agt = ReformatDataSource( DataSource, true );
                    agt = Sorter.Sort(agt);

                    CurrentXYChart.DataSource = agt;

                    foreach( var ax in CurrentXYChart.Axes )
                    {
                        // When AdjustYRangeToValues is true, the axes stop using their reference
                        // value.
                        ax.UseReferenceValue = !AdjustYRangeToValues;
                    }
                }
            }
        }

        /// <summary>
        /// The chart host and the notice are toggled together, so exactly one is visible outside
        /// model-based runtime.
        /// </summary>
        void HideChart( bool toHide )
        {
            FrameworkElement _MyMFFCC = FindName( "MyMFFCC" ) as FrameworkElement;

            if( toHide )
            {
                if( RuntimeMode == RuntimeMode.DesignDataView )
                {
                    return;
                }

                // Before any input has ever been defined, the element shows neither the chart nor
                // the notice.
                NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                _MyMFFCC.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoData.Visibility = Visibility.Collapsed;
                _MyMFFCC.Visibility = Visibility.Visible;
            }
        }

        protected override void SerializeProperties( XmlElement rootNode )
        {
            if( IsDisposed ) { return; }

            base.SerializeProperties( rootNode );

            // The enum and bool ToString forms written here are the same text that the TryParse
            // calls in DeserializeProperties read back.
            rootNode.SetAttribute( "DisplayMode", DisplayMode.ToString() );
            rootNode.SetAttribute( "SeriesKind", SeriesKind.ToString() );
            rootNode.SetAttribute( "NumberFormat", NumberFormat.ToString() );
            rootNode.SetAttribute( "AdjustYRangeToValues", AdjustYRangeToValues.ToString() );
        }

        protected override void DeserializeProperties( XmlElement rootNode )
        {
            if( IsDisposed ) { return; }

            // Each attribute is applied only if it parses, so a missing or malformed value keeps
            // the current setting. Restoring a different DisplayMode fires OnDisplayModeChanged,
            // which rebuilds the schema and queues a refresh.
            base.DeserializeProperties( rootNode );

            SummaryChartDataDisplayMode displayMode;
            if( Enum.TryParse( rootNode.GetAttribute( "DisplayMode" ), out displayMode ) )
            {
                this.DisplayMode = displayMode;
            }

            SeriesKind seriesKind;
            if( Enum.TryParse( rootNode.GetAttribute( "SeriesKind" ), out seriesKind ) )
            {
                this.SeriesKind = seriesKind;
            }

            NumberFormat numberFormat;
            if( Enum.TryParse( rootNode.GetAttribute( "NumberFormat" ), out numberFormat ) )
            {
                this.NumberFormat = numberFormat;
            }

            bool adjustYRange;
            if( bool.TryParse( rootNode.GetAttribute( "AdjustYRangeToValues" ), out adjustYRange ) )
            {
                this.AdjustYRangeToValues = adjustYRange;
            }
        }
    } // TotalsChart
}
