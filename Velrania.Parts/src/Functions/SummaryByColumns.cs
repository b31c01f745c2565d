/*
 * Turns the first row of an aggregated table into a chart series with one item per numeric field,
 * where X is the field name and Value is that field's value. Expression first routes the input
 * through AggregationByCategoryField with the category "*" and the same aggregation kind, then
 * feeds that result here. SummaryChartDataItem is the item type of the returned table.
 */
using System.Collections.Generic;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections.ObjectModel;

namespace Velrania.Functions
{
	public class SummaryByColumns : Function
	{
		public static ValueExpression Expression(ValueExpression inputTableVE, AggregationKind aggregationKind, IList<string> numericFieldNames)
		{
			ValueExpression inputAggregatedTableVE = AggregationByCategoryField.Expression(inputTableVE, aggregationKind, "*", numericFieldNames);
            const string fSignature = "SummaryByColumns";
			PartExpression source = PartExpression.FromFunction(fSignature, new [] { inputAggregatedTableVE, ValueExpression.FromValue(aggregationKind), ValueExpression.FromValue(numericFieldNames) });
			return ValueExpression.FromOutputPoint(source, "Value");
		}

		public SummaryByColumns() {}

		[RequiredInputProperty]
		public object InputData { get; set; }

		[InputProperty]
		public AggregationKind AggregationKind { get; set; }

		[InputProperty]
		public IList<string> NumericFieldNames { get; set; }

		public override void Evaluate()
		{
			// Missing field names or input leave Value unchanged instead of producing an empty
			// result.
			if (NumericFieldNames == null || NumericFieldNames.Count == 0 || InputData == null)
				return;
			GenericTable inputTable = null;
			// A single DynamicInstance is wrapped into a one-row table so both input shapes take
			// the same path.
			if (InputData is DynamicInstance)
				inputTable = new GenericTableFromIEnumerable(new object[] { InputData });
			else
				inputTable = InputData as GenericTable;
			if (inputTable == null || inputTable == GenericTable.Empty || inputTable.IsNullOrEmpty())
			{
				Value = GenericTable.Empty;
				return;
			}
			object instance = null;
			// Only the first row is used; every later row is ignored.
			foreach (object item in inputTable)
			{
				instance = item;
				break;
			}
			Collection<SummaryChartDataItem> retItems = new Collection<SummaryChartDataItem>();
			foreach (string fieldName in NumericFieldNames)
			{
				// The column value is cast straight to double, so each listed field must exist and
				// hold a double.
				double value = (double)inputTable.GetColumnByName(fieldName).GetValue(instance);
				retItems.Add(new SummaryChartDataItem()
				{
					X = fieldName,
					Value = value
				});
			}
			Value = new GenericTableFromIEnumerable(retItems);
		}
	}

	public class SummaryChartDataItem
	{
		public string X { get; set; }
		public double Value { get; set; }
		public double Value2 { get; set; }
		public double Percent { get; set; }
	}
}
