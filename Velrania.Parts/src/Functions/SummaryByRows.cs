/*
 * Produces one chart item per input row, labelled with the row's first property and valued by
 * combining all its other properties. Expression first groups the input by the category field
 * with AggregationKind.None, which keeps each group's StatisticsItems, then passes that result
 * here. Each row's remaining properties are added into one StatisticsItem, and the chosen
 * AggregationKind reduces it to a number.
 */
using System.Collections.Generic;
using System.Linq;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections.ObjectModel;
using ComponentArt.Win.DataVisualization.Data;

namespace Velrania.Functions
{
	public class SummaryByRows : Function
	{
		public static ValueExpression Expression(ValueExpression inputTableVE, string categoryFieldName, AggregationKind aggregationKind, IList<string> numericFieldNames)
		{
			ValueExpression inputAggregatedTableVE = AggregationByCategoryField.Expression(inputTableVE, AggregationKind.None, categoryFieldName, numericFieldNames);
            const string fSignature = "SummaryByRows";
            PartExpression source = PartExpression.FromFunction(fSignature, new [] { inputAggregatedTableVE, ValueExpression.FromValue(aggregationKind) });
			return ValueExpression.FromOutputPoint(source, "Value");
		}

		public SummaryByRows() {}

		[RequiredInputProperty]
		public object InputData { get; set; }

		[InputProperty]
		public AggregationKind AggregationKind { get; set; }

		public override void Evaluate()
		{
			// Only a Collection<DynamicInstance> is accepted; any other input shape clears the
			// result.
			Collection<DynamicInstance> inputItems = InputData as Collection<DynamicInstance>;
			if (inputItems == null)
			{
				this.Value = null;
				return;
			}
			object instance = null;
			foreach (object item in inputItems)
			{
				instance = item;
				break;
			}
			if (instance == null)
			{
				Value = new GenericTableFromIEnumerable(new Collection<SummaryChartDataItem>());
				return;
			}
			// The property list is read from the first item and used for every row, so all rows
			// are expected to share one dynamic type.
			DynamicType t = (instance as DynamicInstance).DynamicType;
			GenericPropertyInfo[] pinfo = t.GetProperties();
			Collection<SummaryChartDataItem> retItems = new Collection<SummaryChartDataItem>();
			foreach (object item in inputItems)
			{
				StatisticsItem rowStatistics = new StatisticsItem();
				// Index 0 is the label; every property from index 1 on must hold a StatisticsItem,
				// and they are merged with the + operator before aggregating.
				for (int i = 1; i < pinfo.Length; i++)
				{
					rowStatistics += (StatisticsItem)pinfo[i].GetValue(item);
				}
				double value = rowStatistics.AggregateValue(this.AggregationKind);
				retItems.Add(new SummaryChartDataItem()
				{
					X = (pinfo[0].GetValue(item)).ToString(),
					Value = value
				});
			}
			Value = new GenericTableFromIEnumerable(retItems);
		}
	}
}
