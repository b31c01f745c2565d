/*
 * Declares the inputs for a grid element that takes one derived table with columns of any type,
 * and adds a string lookup field for grouping when AggregateByCategory is on. Each call past the
 * guard clears the schema and rebuilds it, and the grouping item is cached in a field and reused
 * while grouping stays on.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Windows;

    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.DataGrids;
    using Velrania.Runtime;

    public sealed partial class IndicatorDataGrid:GridViewBaseGalleryElement
    {
        private DashboardElementSchemaItem aggregateFieldSchemaItem;


        public IndicatorDataGrid()
        {
            InitializeComponent();
        }

        public override void PopulateGESchema()
        {
            if (IsDisposed || DataProvider == null)
                return;

            // Set before the Data item is built, since that item reads its Input from this
            // property; both then name the same simulated table.
            SimulatedDataInput = SimulatedDataManager.SimulatedTableName;

            // Rebuilding from an empty schema keeps repeated calls from adding a second Data item
            // or a second grouping item.
            Schema.Items.Clear();


            Schema.Add(new DashboardElementSchemaItem
            {
                Id = "Data", InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn, Input = SimulatedDataInput,
                InputFieldType = InputColumnKind.AnyField,
                InputTableType = InputTableKind.AnyTable,
                AvailableAggregationRules = AggregationKind.None,
                AggregationRule = AggregationKind.None,
                Description = "Data for the Grid View"
                
            });

            if (AggregateByCategory)
            {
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
                // Forgetting the cached item means enabling grouping again creates a new instance.
                if (aggregateFieldSchemaItem != null)
                {
                    Schema.Items.Remove(aggregateFieldSchemaItem);
                    aggregateFieldSchemaItem = null;
                }
            }
        }
            
    }

    
}
