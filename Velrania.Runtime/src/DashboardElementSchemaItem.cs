/*
 * Builds the computation expressions a dashboard element uses to read one slice of table data: it
 * resolves the item's table from its own input or from a leading item, then chains the applied
 * field-value filters, an optional global time-range filter, and an aggregation or time slicing
 * chosen from AggregationRule and the time-navigation state. The applied filter names are stored
 * per item but are always read back through the set of filters that are currently applicable.
 * Every change to that set reports to the schema through NotifyFiltersChanged. Changes to the
 * input or aggregation rule are reported to the owning element only while it is in design data
 * view mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.TimeNavigator;
using Velrania.ComputationParts.Velrania.ComputingPart;
using Velrania.Data;
using Velrania.Functions;
using Velrania.Parts;

namespace Velrania.Runtime
{
    /// <summary>
    /// Binds one input string (tables and fields) of an element's schema to its aggregation rule
    /// and applied filters, and turns them into value expressions; most members reach through
    /// Schema, so it must be set before they are used.
    /// </summary>
    public class DashboardElementSchemaItem
    {
        private string input;
        private string description;
        private ComponentArt.Win.DataVisualization.Common.AggregationKind aggregationRule;
        
        /// <summary>
        /// Raw filter names in the order they were added; readers go through AppliedFilterNames,
        /// which hides entries that are no longer applicable.
        /// </summary>
        private Collection<string> appliedFilterNames = new Collection<string>();

        public DashboardElementSchemaItem()
        {
            IsDesignerVisible = true;
            // Assigning through the property also runs RemoveNonApplicableFilters, whose failures
            // are swallowed, so constructing before a Schema exists is harmless.
            Input = "";
            AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None;
            AvailableAggregationRules = ComponentArt.Win.DataVisualization.Common.AggregationKind.None;
        }

        #region Dimensions

        public DashboardElementSchema Schema { get; set; }

        public String Id { get; set; }

        public IList<String> FieldNames
        {
            get
            {
                return UtilsExt.FieldNames(Input);
            }
        }

        /// <summary>
        /// Walks Schema.Items up to this item and keeps the last earlier item that does not share
        /// its table, so for items A (own table), B (shares), C (shares) the leading item of C is
        /// A; it is null when this item does not share a table or no such item precedes it.
        /// </summary>
        public DashboardElementSchemaItem LeadingItem
        {
            get
            {
                DashboardElementSchemaItem leadingItem = null;
                if (SharesTableWithLeadingItem)
                {
                    foreach (DashboardElementSchemaItem item in Schema.Items)
                    {
                        if (item == this)
                            break;
                        
                        if (!item.SharesTableWithLeadingItem)
                            leadingItem = item;
                    }
                }
                return leadingItem;
            }
        }

        public IList<String> TableNames
        {
            get
            {
                String input = this.input;
                // An item that shares a table may leave its own input empty and borrow the raw
                // input of its leading item; a non-empty input of its own always wins.
                if (string.IsNullOrEmpty(input) && SharesTableWithLeadingItem)
                {
                    DashboardElementSchemaItem leadingItem = LeadingItem;
                    if (leadingItem != null)
                        input = leadingItem.input;
                }
                return UtilsExt.TableNames(input);
            }
        }

        public String TableName
        {
            get
            {
                IList<String> tableNames = TableNames;
                // Several references are accepted only when they all name one table, so
                // ["Sales","Sales"] yields "Sales" while ["Sales","Costs"] throws with this item's
                // ToString in the message.
                if (tableNames.Count == 1)
                    return tableNames[0];
                for (int i = 1; i < tableNames.Count; i++)
                {
                    if (tableNames[i] != tableNames[0])
                        throw new Exception("Non-unique name in '" + ToString() + "'.");
                }
                return tableNames[0];
            }
        }

        private DashboardComputingEngine ComputingEngine
        {
            get
            {
                return Schema.DataProvider.ComputingEngine;
            }
        }

        // VALUE EXPRESSION
            
        public ValueExpression GenericTableVE()
        {
            try
            {
                // The table lookup result is discarded and any exception from it is ignored; the
                // expression is built from the table name either way.
                Schema.DataProvider.GetGenericTable(TableName);
            }
            catch
            {
                // we tried and failed...
            }
            return ValueExpression.FromInputPoint(TableName);
        }

         /// <summary>
        /// Retrieves the dynamic series version of the table for this item.
        /// Additionally applies Table filters to the produced expression.
        /// </summary>
        public ValueExpression DynamicSeriesTableVE(string seriesFieldName)
        {
            if (this.Schema == null || this.Schema.DataProvider == null)
            {
                return null;
            }

            // The first field is the x field; FieldNames must hold at least one entry here and in
            // the other builders that index it.
            string xFieldName = this.FieldNames[0];
            // The table is filtered by field values only; the time range is left unapplied.
            ValueExpression dynamicSeriesTableExpression = FilteredTableVE(false);
            return DynamicSeriesTableConverter.Expression(dynamicSeriesTableExpression,
                seriesFieldName,
                xFieldName,
                DateColumnName.Expression(dynamicSeriesTableExpression));
        }

        public ValueExpression FilteredTableVE(bool includeTimeRangeFilter)
        {
            if (this.Schema == null || this.Schema.DataProvider == null)
            {
                return null;
            }

            ValueExpression filteredTableVE = GenericTableVE();
            
            // Each applied field-value filter wraps the expression from the previous step, so
            // filters apply in the order they were added; the time navigator is excluded here and
            // handled separately below.
            foreach (string fieldValueFilter in this.AppliedFilterNamesWithoutTimeNav)
            {
                // field value filter was enabled
                filteredTableVE = TableFilterByString.Expression(filteredTableVE, fieldValueFilter);
            }

            // The global time-range filter is added last, and only when the caller asks for it and
            // this item or its leading item has the default time navigator applied.
            if (includeTimeRangeFilter && this.UsesDefaultTimeNavFilter)
            {
                filteredTableVE = TableFilterByTimeRange.Expression(filteredTableVE, string.Empty, SpecialExpression.GlobalTimeRange());
            }

            return filteredTableVE;
        }

        /// <summary>
        /// Chooses among three shapes: time navigation without aggregation returns the value in the
        /// global range directly, time navigation with aggregation aggregates the first field over
        /// the global range and context, and anything else aggregates by category; the last two are
        /// then reduced to the first field's value.
        /// </summary>
        public ValueExpression NumericVE()
        {
            ValueExpression numericVE = null;

            String xFieldName = this.FieldNames[0];
            // The time-range filter is left out of the table because the time-range functions
            // below apply the global range themselves.
            numericVE = this.FilteredTableVE(false);

            if (UsesDefaultTimeNavFilter && AggregationRule == ComponentArt.Win.DataVisualization.Common.AggregationKind.None)
            {
                return ValueInTimeRange.Expression(numericVE, SpecialExpression.GlobalTimeRange(), xFieldName);
            }
            else if (UsesDefaultTimeNavFilter)
            {
                ValueExpression specialTimeRangeVE = SpecialExpression.GlobalTimeRange();
                numericVE = AggregationInTimeRange.Expression(numericVE, xFieldName, specialTimeRangeVE, AggregationRule, SpecialExpression.GlobalTimeContext());
            }
            else
            {
                // NOTE: fall back to legacy agg by category
                // e.g. for non timeseries charts
                numericVE = AggregationByCategoryField.Expression(numericVE, AggregationRule, "*", new string[] { xFieldName });
            }

            return FieldValue.Expression(numericVE, xFieldName);
        }

        /// <summary>
        /// Gets a ValueExpression which, when evaluated, will calculate a numeric value based on a time range and this schema item.
        /// </summary>
        /// <param name="timeRange">The time range used to filter boundaries of the result set.</param>
        /// <param name="enforceTimeSlicing">When true, the values are taken without aggregation if no aggregation rule is set, even when the item doesn't use the default time navigation filter.</param>
        public ValueExpression NumericVE(ComponentArt.Win.DataVisualization.Data.TimeRange timeRange, bool enforceTimeSlicing = false)
        {
            // Unlike the parameterless overload, this one works on all FieldNames and reads the
            // result through an empty field name.
            ValueExpression numericVE = null;

            String xFieldName = this.FieldNames[0];

            numericVE = this.FilteredTableVE(false);

            ValueExpression rangeExpression = ValueExpression.FromValue(timeRange);
            ValueExpression aggregationExpression;

            // When enforceTimeSlicing is true the item is treated as time-navigated, so with no
            // aggregation rule the raw values inside timeRange are taken instead of an aggregate.
            if (enforceTimeSlicing || UsesDefaultTimeNavFilter)
            {
                if (AggregationRule == ComponentArt.Win.DataVisualization.Common.AggregationKind.None)
                {
                    aggregationExpression = MultipleValuesInTimeRange.Expression(numericVE, rangeExpression, FieldNames);
                }
                else
                {
                    aggregationExpression = AggregationInTimeRange.Expression(numericVE, FieldNames, rangeExpression, AggregationRule, SpecialExpression.GlobalTimeContext());
                }
               
            }
            else
            {
                // Without time slicing this is the same aggregation over timeRange as the
                // aggregated branch above.
                aggregationExpression = AggregationInTimeRange.Expression(numericVE, FieldNames, rangeExpression, AggregationRule, SpecialExpression.GlobalTimeContext());
            }

            return FieldValue.Expression(aggregationExpression, "");
        }

        /// <summary>
        /// Groups the x item's table (filtered including the global time range) by the x item's
        /// first field and aggregates this item's fields with this item's rule.
        /// </summary>
        public ValueExpression AggregatedByCategoryFieldVE(DashboardElementSchemaItem xCoordinateItem)
        {
            return AggregationByCategoryField.Expression(xCoordinateItem.FilteredTableVE(true), AggregationRule, UtilsExt.FieldNames(xCoordinateItem.Input)[0], UtilsExt.FieldNames(this.Input));
        }

        /// <summary>
        /// Same grouping as the overload above, but the caller chooses which fields are aggregated.
        /// </summary>
        public ValueExpression AggregatedByCategoryFieldVE(DashboardElementSchemaItem xCoordinateItem, IList<string> fieldsToAggregate)
        {
            return AggregationByCategoryField.Expression(xCoordinateItem.FilteredTableVE(true), AggregationRule, UtilsExt.FieldNames(xCoordinateItem.Input)[0], fieldsToAggregate);
        }

        public ValueExpression SummaryByColumnsVE()
        {
            // With time navigation and no aggregation the per-x values in the global range are
            // returned as a table and the range is passed to the function; otherwise the
            // time-filtered table is summarised per column with the aggregation rule.
            if (UsesDefaultTimeNavFilter && AggregationRule == ComponentArt.Win.DataVisualization.Common.AggregationKind.None)
            {
                return MultipleValuesInTimeRange.ExpressionXValueTable(
                    FilteredTableVE(false),
                    SpecialExpression.GlobalTimeRange(),
                    FieldNames);
            }
            else
            {
                return SummaryByColumns.Expression(this.FilteredTableVE(true), AggregationRule, this.FieldNames);
            }
        }

        /// <summary>
        /// Summarises the time-filtered table per value of categoryFieldName, applying the
        /// aggregation rule to each of this item's fields.
        /// </summary>
        public ValueExpression SummaryByRowsVE(String categoryFieldName)
        {
            return SummaryByRows.Expression(this.FilteredTableVE(true), categoryFieldName, AggregationRule, this.FieldNames);
        }

        /// <summary>
        /// Builds the expression for the time variable values of this item by time unit,
        /// using the global time range and unit when the item uses the default time navigation filter.
        /// </summary>
        public ValueExpression TimeVariablesValuesByTimeUnitVE()
        {
            // Without default time navigation the range and unit cannot come from the global time
            // state, so they are taken from the data itself.
            if (! this.UsesDefaultTimeNavFilter)
            {
                // DM only calculates time variable time range and unit based on
                // trim table; thus, we need to manually use actual data time range and unit.

                if (TableName == "SimulatedTable")
                {
                    // The table is fetched now and its current data range is used as a fixed
                    // value, with months as the unit.
                    GenericTable table = Schema.DataProvider.GetGenericTable(TableName);
                    return TimeVariablesValuesByTimeUnitVE(table.GetDataTimeRange(), ComponentArt.Win.DataVisualization.Common.TimeUnit.Month);
                }
                else
                {
                    // Range and unit are expressions over the same filtered table and are
                    // evaluated with the rest of the expression, not now.
                    ValueExpression timeRangeVE = TimeRangeFromTable.Expression(FilteredTableVE(false));
                    ValueExpression timeUnitVE = TimeUnitFromTable.Expression(FilteredTableVE(false));
                    return TimeVariablesValuesByTimeUnitVE(timeRangeVE, timeUnitVE);
                }
            }
            else
            {
                return TimeVariablesValuesByTimeUnitVE(SpecialExpression.GlobalTimeRange(), SpecialExpression.GlobalTimeUnit());
            }
        }

        /// <summary>
        /// ( VE for generating dynamic series version of time variables value table, for use in dynamic series scenarios. )
        /// Additionally applies Table filters to the produced expression.
        /// </summary>
        public ValueExpression DynamicTimeVariablesValuesByTimeUnitVE(string seriesFieldName, ValueExpression timeRangeVE = null, ValueExpression timeUnitVE = null)
        {
            // Missing range or unit expressions fall back to the global time range and unit.
            if (this.Schema == null || this.Schema.DataProvider == null)
            {
                return null;
            }

            if (timeUnitVE == null)
            {
                timeUnitVE = SpecialExpression.GlobalTimeUnit();
            }

            if (timeRangeVE == null)
            {
                timeRangeVE = SpecialExpression.GlobalTimeRange();
            }

            string indexColumnName = this.FieldNames[0];
            ValueExpression dynamicSeriesMultipleTrimTableExpression = FilteredTableVE(false);
            // Splits the filtered table into one time variable per value of seriesFieldName,
            // indexed by the first field, then slices those variables per time unit within the
            // range.
            ValueExpression dynamicSeriesMultipleTimeVariableExpression = MultipleDynamicTimeVariableFromTable.Expression(dynamicSeriesMultipleTrimTableExpression, seriesFieldName, indexColumnName);
            ValueExpression aggDynamicSeriesMultipleTimeVariableExpression = MultipleValuesByTimeUnit.Expression(dynamicSeriesMultipleTimeVariableExpression, timeUnitVE, timeRangeVE);

            return aggDynamicSeriesMultipleTimeVariableExpression;
        }

        /// <summary>
        /// Wraps fixed range and unit values as constant expressions and uses the expression-based
        /// overload.
        /// </summary>
        public ValueExpression TimeVariablesValuesByTimeUnitVE(ComponentArt.Win.DataVisualization.Data.TimeRange timeRange, ComponentArt.Win.DataVisualization.Common.TimeUnit timeUnit)
        {
            ValueExpression timeRangeVE = ValueExpression.FromValue(timeRange);
            ValueExpression timeUnitVE = ValueExpression.FromValue(timeUnit);
            return TimeVariablesValuesByTimeUnitVE(timeRangeVE, timeUnitVE);
        }

        public ValueExpression TimeVariablesValuesByTimeUnitVE(ValueExpression timeRangeVE, ValueExpression timeUnitVE)
        {
            // With no aggregation the raw time variables are sliced per unit; otherwise each field
            // of the filtered table is aggregated per unit with the rule.
            if (AggregationRule == ComponentArt.Win.DataVisualization.Common.AggregationKind.None)
            {
                return MultipleValuesByTimeUnit.Expression(TimeVariablesVE(), timeUnitVE, timeRangeVE);
            }

            return AggregationsByTimeUnit.Expression(
                this.FilteredTableVE(false),
                this.FieldNames,
                timeUnitVE,
                timeRangeVE,
                AggregationRule
                );
        }

        /// <summary>
        /// Builds one time variable per field of this item's input from the table filtered by field
        /// values only.
        /// </summary>
        public ValueExpression TimeVariablesVE()
        {
            return MultipleTimeVariableFromTable.Expression(
                this.FilteredTableVE(false),
                UtilsExt.FieldNames(this.Input));
        }

        #endregion

        #region Settings

        /// <summary>
        /// Allows us to hide SchemaItem settings from the Schema item editor window.
        /// </summary>
        public Boolean IsDesignerVisible { get; set; }

        /// <summary>
        /// Defines the kind of result table produced by this schemaItem's original input.
        /// </summary>
        public InputTableKind InputTableType { get; set; }

        /// <summary>
        /// Defines the kind of input columns used by this schema item.
        /// </summary>
        public InputColumnKind InputFieldType { get; set; }

        /// <summary>
        /// InputColumnCollectionKind is stored here and is not read anywhere in this class.
        /// </summary>
        public InputColumnCollectionKind InputColumnCollectionKind { get; set; }
        /// <summary>
        /// When true and Input is empty, TableNames and LeadingItem resolve the table through an
        /// earlier item in Schema.Items.
        /// </summary>
        public Boolean SharesTableWithLeadingItem { get; set; }

        public ComponentArt.Win.DataVisualization.Common.AggregationKind AggregationRule
        {
            get
            {
                return this.aggregationRule;
            }
            set
            {
                // Assigning the current value again sends no design-time notification.
                if (value != aggregationRule)
                {
                    this.aggregationRule = value;
                    NotifyDesignTimeSchemaItemChange();
                }
            }
        }

        /// <summary>
        /// Details prints AggregationRule only when this value is not zero.
        /// </summary>
        public ComponentArt.Win.DataVisualization.Common.AggregationKind AvailableAggregationRules { get; set; }

        private void NotifyDesignTimeSchemaItemChange()
        {
            // The change reaches the owner only when the owner is a GalleryElementBase in
            // DesignDataView mode; in all other cases nothing is notified.
            if (this.Schema != null && this.Schema.Owner is GalleryElementBase && ((GalleryElementBase)this.Schema.Owner).RuntimeMode == RuntimeMode.DesignDataView)
            {
                ((GalleryElementBase)(this.Schema.Owner)).HandleDesignTimeSchemaItemChange(this);
            }
        }

        #endregion

        #region Properties

        public String Input
        {
            get
            {
                return input;
            }
            set
            {
                // A notification goes out only on a real change, but RemoveNonApplicableFilters
                // runs on every assignment, even with the same value.
                if (input != value)
                {
                    input = value;
                    NotifyDesignTimeSchemaItemChange();
                }
                RemoveNonApplicableFilters();
            }
        }

        public String Description
        {
            get
            {
                // A null description falls back to Id; an empty string is returned unchanged.
                if (description == null) return Id;
                return description;
            }
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// Flag defining whether or not this element's data INPUT should be treated as DateTime stamps
        /// </summary>
        public Boolean UsesDateCoordinate
        {
            get;
            set;
        }


        /// <summary>
        /// True when the default time navigator is among this item's applied filters or those of
        /// the leading item the schema reports; with no default navigator the name is null and this
        /// is normally false.
        /// </summary>
        public Boolean UsesDefaultTimeNavFilter
        {
            get
            {
                var leadingItem = Schema.GetLeadingItem(this);
                
                if (leadingItem != null && leadingItem.AppliedFilterNames.Contains(TimeNavName))
                {
                    return true;
                }
                
                return this.AppliedFilterNames.Contains(TimeNavName);
            }
        }

        #endregion

        #region Filter Management

        public Collection<string> ApplicableFilterNames
        {
            get
            {
                // Builds a new list of names from the applicable elements on every read.
                return new Collection<string>(ApplicableFilterElements.Select(o => o.Name).ToList<string>());
            }
        }

        public Collection<FrameworkElement> ApplicableFilterElements
        {
            get
            {
                return GetApplicableFilterElements(false);
            }
        }

        public Collection<FrameworkElement> ApplicableFilterElementsIncludingParameters
        {
            get
            {
                return GetApplicableFilterElements(true);
            }
        }

        /// <summary>
        /// Returns an empty collection unless Input is set, the schema is a GalleryElementSchema
        /// with a gallery element, and the first table named by Input is found; only that first
        /// table decides which filters apply.
        /// </summary>
        public Collection<FrameworkElement> GetApplicableFilterElements(Boolean useParameters)
        {
            if (!string.IsNullOrEmpty(Input) && Schema is GalleryElementSchema && ((GalleryElementSchema)Schema).GalleryElement != null)
            {
                string[] tableNames = UtilsExt.TableNames(Input);
                if (tableNames.Length > 0)
                {
                    DashboardDataProvider dataProvider = ((GalleryElementSchema)Schema).GalleryElement.DataProvider;

                    ComponentArt.Win.DataVisualization.Data.GenericTable genericTable = dataProvider.GetGenericTable(tableNames[0]);

                    if (genericTable != null)
                    {
                        Collection<FrameworkElement> applicableFilterElements = dataProvider.GetApplicableFilterElements(genericTable, useParameters);
                        
                        FrameworkElement ownerElement = this.Schema.Owner as FrameworkElement;
                        // An element never filters itself, so its owner is dropped from the list.
                        applicableFilterElements.Remove(ownerElement);
                        // A time filter element may not be filtered by another time filter, so all
                        // of them are removed; they are gathered first so the collection is not
                        // changed while it is being enumerated.
                        if (ownerElement is ITimeFilterElement)
                        {
                            Collection<FrameworkElement> itemsToRemove = new Collection<FrameworkElement>();

                            // remove all other time filter elements
                            foreach (FrameworkElement ctrl in applicableFilterElements)
                            {
                                if (ctrl is ITimeFilterElement)
                                {
                                    itemsToRemove.Add(ctrl);
                                }
                            }
                            foreach (FrameworkElement ctrl in itemsToRemove)
                            {
                                applicableFilterElements.Remove(ctrl);
                            }
                        }                        
                        return applicableFilterElements;
                    }
                }
            }
            return new Collection<FrameworkElement>();
        }

        private String TimeNavName
        {
            get
            {
                // Returns null when the data provider has no default time navigator, so
                // comparisons against it then match nothing.
                DashboardDataProvider localDataProvider = (Schema as GalleryElementSchema).GalleryElement.DataProvider;
                if (localDataProvider.DefaultTimeNavGE == null) return null;
                return localDataProvider.DefaultTimeNavGE.Name;
            }
        }

        private Boolean Deserializing
        {
            get
            {
                // A schema without a data provider counts as deserializing, so AppliedFilterNames
                // then skips the applicability lookup.
                return this.Schema.DataProvider == null || this.Schema.DataProvider.Deserializing;
            }
        }

        /// <summary>
        /// A lazy iterator: every enumeration re-reads the stored names and yields, in stored
        /// order, those that are applicable and are not the owner's name; while deserializing,
        /// every stored name counts as applicable.
        /// </summary>
        public IEnumerable<string> AppliedFilterNames
        {
            get
            {
                // Problems apparently arise from calling "ApplicableFilterNames" while deserializing, thus it is differentiated.
                var applicable = Deserializing ? appliedFilterNames : ApplicableFilterNames;
                string ownerName = null;
                if (Schema.Owner is FrameworkElement) ownerName = (Schema.Owner as FrameworkElement).Name;
                foreach (var applied in appliedFilterNames)
                {
                    if (applicable.Contains(applied) && applied != ownerName) yield return applied;
                }
            }
        }

        public void AddAppliedFilterName(string filterName)
        {
            // The owner's own name is refused before the duplicate check, so it never enters the
            // stored list.
            if (Schema.Owner is FrameworkElement && ((Schema.Owner as FrameworkElement).Name == filterName))
            {
                //we can never apply a filter with the same name as the element being applied!
                return;
            }

            // Duplicates are ignored, and NotifyFiltersChanged is raised only when a name was
            // actually added.
            if (!appliedFilterNames.Contains(filterName))
            {
                appliedFilterNames.Add(filterName);

                Schema.NotifyFiltersChanged(this);
            }
        }

        public void RemoveAppliedFilterName(string filterName)
        {
            // Removing a name that is not stored does nothing and sends no notification.
            if (appliedFilterNames.Contains(filterName))
            {
                appliedFilterNames.Remove(filterName);
                Schema.NotifyFiltersChanged(this);
            }
        }

        public void ClearAppliedFilterNames()
        {
            // The count is read before clearing so that clearing an empty list sends no
            // notification.
            var nonZero = appliedFilterNames.Count() > 0;

            appliedFilterNames.Clear();
            
            if (nonZero)
            {
                Schema.NotifyFiltersChanged(this);
            }
        }

        /// <summary>
        /// Remove the filters that can never be used with current Input
        /// </summary>
        internal void RemoveNonApplicableFilters()
        {
            try
            {
                // Skipped while the dashboard is loading, because applicability can't be judged
                // until all elements exist.
                if ((Schema as GalleryElementSchema).GalleryElement.DataProvider.Dashboard.Deserializing)
                    return;

                var names = ApplicableFilterNames;
                var toRemove = new Collection<string>();
                // Names are collected first and removed afterwards, because the loop
                // enumerates the same stored collection that is being changed.
                foreach (var applied in appliedFilterNames)
                {
                    if (!names.Contains(applied))
                    {
                        toRemove.Add(applied);
                    }
                }
                if (toRemove.Count > 0)
                {
                    foreach (var item in toRemove) appliedFilterNames.Remove(item);
                    Schema.NotifyFiltersChanged(this);
                }
            }
            catch {}
        }

        /// <summary>
        /// Filters to apply excluding timenav filter which is generally not going to be removed
        /// </summary>
        public Collection<string> AppliedFilterNamesWithoutTimeNav
        {
            get
            {
                var names = new Collection<string>();
                foreach (string applied in AppliedFilterNames)
                {
                    // When TimeNavName is null no name is excluded, so this returns the same names
                    // as AppliedFilterNames.
                    if (applied != TimeNavName) names.Add(applied);
                }
                return names;
            }
        }

        #endregion

        /// <summary>
        /// Formats as "{Owner.Id}", for example "{Chart1.Sales}"; without a FrameworkElement owner
        /// the result is "{.Sales}".
        /// </summary>
        public override string ToString()
        {
            string suffix = "";
            if (Schema.Owner is FrameworkElement)
                suffix = (Schema.Owner as FrameworkElement).Name;
            suffix += '.' + this.Id;
            return "{" + suffix + "}";
        }

        internal string Details(string indent)
        {
            string nl = "\r\n";
            // Builds a CRLF-separated block prefixed by indent; the hash code tells apart items
            // that share an Id.
            string d = indent + "SchemaItem[" + GetHashCode() + "]: Id = " + (Id == null ? "null" : Id);
            d += nl + indent + "  Input: " + (Input == null ? "null" : Input);
            if (this.AvailableAggregationRules != 0)
                d += nl + indent + "  AggregationRule: " + AggregationRule.ToString();

            // The filter line appears when any filter is applicable, even if none is applied, in
            // which case it ends with "Filters: " and no names.
            if (ApplicableFilterNames.Count > 0)
            {
                d += nl + indent + "  Filters: ";
                foreach (string filterName in AppliedFilterNames) d += filterName + ",";
                // The trailing comma of the last name is trimmed, so "TimeNav,Region," becomes
                // "TimeNav,Region".
                d = d.TrimEnd(',');
            }

            return d;
        }

        internal string OwnerString()
        {
            // Unnamed FrameworkElement owners read "(no-name GE)" and owners of other types read
            // "???".
            if (Schema.Owner is FrameworkElement)
                return (Schema.Owner as FrameworkElement).Name ?? "(no-name GE)";
            else
                return "???";
        }
    }


    /// <summary>
    /// Adds nothing to the base item; it only gives gallery element schemas their own item type.
    /// </summary>
    public class GalleryElementSchemaItem : DashboardElementSchemaItem
    {
        public GalleryElementSchemaItem()
        {
        }
    }
}
