/*
 * Declares the inputs a grid element takes from the data provider: two derived tables, summed data
 * for the grid and a reference table for charts, plus a string lookup field when grouping by
 * category is on. PopulateGESchema rebuilds the schema from scratch on each call and exits early
 * once disposed or before a data provider is set. The grouping item is kept in a field, so the
 * same instance is reused while grouping stays on.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Windows;

    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.DataGrids;
    using Velrania.Runtime;

    public sealed partial class ChartDataGrid:GridViewBaseGalleryElement
    {
        /// <summary>
        /// Cached grouping item; it is non-null only while AggregateByCategory was true on the last
        /// call that got past the guard.
        /// </summary>
        private DashboardElementSchemaItem aggregateFieldSchemaItem;
        
        public ChartDataGrid()
        {
            InitializeComponent();
        }

        public override void PopulateGESchema()
        {
            if (IsDisposed || DataProvider == null)
                return;

            SimulatedDataInput = SimulatedDataManager.SimulatedChartGridTableName;

            // Clearing first keeps repeated calls from stacking duplicate Data and ChartData
            // items, and it also empties out the cached grouping item, so adding it again below
            // leaves one copy.
            Schema.Items.Clear();

            Schema.Add(new DashboardElementSchemaItem
            {
                Id = "Data", InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                Input = SimulatedDataManager.SimulatedChartGridTableName,
                InputTableType = InputTableKind.AnyTable,
                AggregationRule = AggregationKind.Sum,
                AvailableAggregationRules = AggregationKind.None,
                Description = "Data for the Grid View"
                          
            });

            Schema.Add(new DashboardElementSchemaItem
            {
                Id = "ChartData", InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                Input = SimulatedDataManager.SimulatedTableName,
                InputTableType = InputTableKind.AnyTable,
                AvailableAggregationRules = AggregationKind.None,
                AggregationRule = AggregationKind.Sum
                ,
                Description = "Reference Data for Chart Visualizations"
            });
            if (AggregateByCategory)
            {
                // Built once and then reused, so later calls add the same instance rather than a
                // new one.
                if (aggregateFieldSchemaItem == null)
                {
                    aggregateFieldSchemaItem = new DashboardElementSchemaItem
                    {
                        Id = "AggregationField",
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn, InputFieldType = InputColumnKind.StringField,
                        InputTableType = InputTableKind.AnyTable,
                        AvailableAggregationRules = AggregationKind.None,
                        AggregationRule = AggregationKind.None,
                        Input = SimulatedDataManager.SimulatedTableName,
                        SharesTableWithLeadingItem = true
                        ,
                        Description = "Field to Aggregate By"
                    };
                }

                Schema.Add(aggregateFieldSchemaItem);
            }
            else
            {
                // Dropping the cache means turning grouping back on later builds a fresh item.
                if (aggregateFieldSchemaItem != null)
                {
                    Schema.Items.Remove(aggregateFieldSchemaItem);
                    aggregateFieldSchemaItem = null;
                }
            }
        }
            
    }
    
}
