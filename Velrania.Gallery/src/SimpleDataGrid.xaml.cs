/*
 * Declares the inputs for a basic grid element: one derived table with columns of any type and,
 * when AggregateByCategory is on, a string lookup field used for grouping. The schema is not
 * cleared between calls, so items added earlier stay, and only the grouping item is added or taken
 * out.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Windows;

    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.DataGrids;
    using Velrania.Runtime;

    public sealed partial class SimpleDataGrid:GridViewBaseGalleryElement
    {
        private DashboardElementSchemaItem aggregateFieldSchemaItem;


        public SimpleDataGrid()
        {
            InitializeComponent();
        }

        public override void PopulateGESchema()
        {
            if (IsDisposed || DataProvider == null)
                return;

            // The Data item is added only to an empty schema, so it is created once and later
            // calls keep whatever the schema already holds.
            if (Schema.Items.Count == 0)
            {
                Schema.Add(new DashboardElementSchemaItem
                {
                    Id = "Data", InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    InputFieldType = InputColumnKind.AnyField,
                    InputTableType = InputTableKind.AnyTable,
                    AvailableAggregationRules = AggregationKind.None,
                    AggregationRule = AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedTableName,
                    Description = "Data for the Grid View"
                    
                });
            }

            if (AggregateByCategory)
            {
                // The grouping item is built once and reused while grouping stays on.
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
                // Turning grouping off removes that exact instance from the schema and drops the
                // cache, so re-enabling builds a new one.
                if (aggregateFieldSchemaItem != null)
                {
                    Schema.Items.Remove(aggregateFieldSchemaItem);
                    aggregateFieldSchemaItem = null;
                }
            }
        }
            
    }
    
}
