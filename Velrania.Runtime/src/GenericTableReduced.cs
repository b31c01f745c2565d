/*
 * Builds a condensed copy of a source GenericTable. The requested fields are split into grouping
 * columns (string or DateTime) and value columns (those the source lists as numeric). Source rows
 * are grouped on the grouping values and the value columns are summed per group. Each group
 * becomes one item of a dynamic type carrying every requested field, and these items feed
 * CreateFrom. Serializing keeps only the table id and the field list, and restoring asks
 * SimulatedDataManager for a table from those two values.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using Velrania.Data;

namespace Velrania.Runtime
{
	/// <summary>
	/// This is a reduced view of GenericTable that will execute aggregation and create a new GenericTable with the
	/// results and a subset of the columns. By default, a GenericTable is composed of sets of items, each with a value for
	/// every column. This class will return a standard GenericTable with these values aggregated and will allow the user
	/// to leave out some columns from the item definition.
	/// </summary>
	/// <example>
	/// Suppose we had a GenericTable class with the following item definition:
	/// Country     Year      Product		Sales(amount)	Sales(number)
	/// United States	2007	Rings       $2,000          1,000
	/// United States	2008	Rings       $4,000          2,000
	/// United States	2007	Chains      $5,000          2,500
	/// United States	2008	Chains      $3,000          1,500
	/// Canada			2007	Rings       $2,000          1,000
	/// Canada			2008	Rings       $4,000          2,000
	/// Canada			2007	Chains      $5,000          2,500
	/// Canada			2008	Chains      $3,000          1,500
	/// 
	/// Suppose we wanted a GenericTable with the following item definition:
	/// Year	Product	Sales(number)
	/// 2007	Rings   2,000
	/// 2008	Rings   4,000
	/// 2007	Chains  5,000
	/// 2008	Chains  3,000
	/// That is, we aggregate the sales(number) column over the Year and Product and drop all other columns.
	/// To obtain this GenericTable, you could do this:
	/// 
	/// var fields = new string[] { "Year", "Product", "Sales(number)" };
	/// var reducedTable = new GenericTableReduced(myTable, fields);
	/// 
	/// </example>
	public class GenericTableReduced : GenericTableFromIEnumerable, IDataRefreshable, ISelfPopulatingGenericTable
	{
		/// <summary>
		/// The table whose rows are grouped and summed; it is read only while the constructor runs.
		/// </summary>
		private GenericTable source;
		/// <summary>
		/// Requested column names in output order; Serialize stores this list.
		/// </summary>
		private IList<string> fields;

		/// <summary>
		/// Initializes a new instance of the GenericTableReduced class
		/// </summary>
		public GenericTableReduced(GenericTable source, IList<string> fields)
		{
			this.source = source;
			this.fields = fields;

			// Aggregation runs once, here in the constructor.
			CreateFrom(CreateInput());
			Attributes["type"] = "Simulated";
		}

		/// <summary>
		/// Composite dictionary key holding one row's grouping values, compared by position.
		/// </summary>
		private class IndexFields
		{
			public object[] Fields;

			public IndexFields(object[] fields)
			{
				Fields = fields;
			}

			public override int GetHashCode()
			{
				// Hash is the XOR of the non-null values, so nulls add nothing and value order
				// does not change it; Equals still tells ("A","B") apart from ("B","A").
				int hashcode = 0;
				foreach (var field in Fields)
				{
					if (field != null)
					{
						hashcode ^= field.GetHashCode();
					}
				}
				return hashcode;
			}

			public override bool Equals(object obj)
			{
				var other = obj as IndexFields;
				if (other == null)
				{
					return false;
				}
				var otherFields = other.Fields;
				if (otherFields.Length != Fields.Length)
				{
					return false;
				}
				for (int i = 0; i < Fields.Length; i++)
				{
					// object.Equals counts two nulls as equal, so rows with a null in the same key
					// position can share a group.
					if(!object.Equals(Fields[i], otherFields[i]))
					{
						return false;
					}
				}
				return true;
			}
		}

		private IEnumerable CreateInput()
		{
			var newItems = new Collection<object>();

			var childColumns = GetIndexColumns(fields);
			var valueColumns = GetValueColumns(fields);

			var childPropInfos = GetPropertyInfos(childColumns);
			var valuePropInfos = GetPropertyInfos(valueColumns);

			int childCount = childColumns.Length;
			int valueCount = valueColumns.Length;

			// Maps each distinct key to the running sums of its value columns.
			var reduced = new Dictionary<IndexFields, double[]>();
			foreach (var item in source)
			{
				var childVals = new object[childCount];
				var valueVals = new double[valueCount];

				for (int i = 0; i < childCount; i++)
				{
					childVals[i] = childPropInfos[i].GetValue(item);
				}
				for (int i = 0; i < valueCount; i++)
				{
					valueVals[i] = Convert.ToDouble(valuePropInfos[i].GetValue(item));
				}

				var key = new IndexFields(childVals);
				double[] curVal;
				// Example from the class notes: United States and Canada both have 2007 and Rings
				// with 1,000, so key (2007, Rings) sums to 2,000.
				if (reduced.TryGetValue(key, out curVal))
				{
					for (int i = 0; i < valueCount; i++)
					{
						curVal[i] += valueVals[i];
					}
				}
				else
				{
					// The first row's array becomes the group's accumulator and is added to in
					// place by later matching rows.
					reduced.Add(key, valueVals);
				}
			}

			var itemType = GetReducedTableItemType(fields);
			childPropInfos = GetPropertyInfos(childColumns);
			valuePropInfos = GetPropertyInfos(valueColumns);
			// Output order follows dictionary enumeration, which is not guaranteed to match source
			// order.
			foreach (var pair in reduced)
			{
				var newItem = itemType.CreateInstance();
				for (int i = 0; i < childCount; i++)
				{
					// Grouping values are copied back by name into the new item's matching
					// properties.
					childPropInfos[i].SetValue(newItem, pair.Key.Fields[i]);
				}
				for (int i = 0; i < valueCount; i++)
				{
					valuePropInfos[i].SetValue(newItem, pair.Value[i]);
				}
				newItems.Add(newItem);
			}
			return newItems;
		}

		/// <summary>
		/// Return all the column names from the give list that are key (non-numeric) columns on the source table.
		/// </summary>
		private string[] GetIndexColumns(IList<string> fields)
		{
			var indexColumns = new List<string>();
			foreach (string fieldName in fields)
			{
				var column = source.GetColumnByName(fieldName);
				if (column == null)
				{
					// Any requested column absent from the source aborts construction with an
					// exception naming the table id and column.
					throw new Exception("Cannot create reduced GenericTable from '" + source.Id + "' because it doesn't have column '" + fieldName + "'.");
				}

				// Only columns typed exactly string or DateTime become grouping keys, in the order
				// they appear in fields.
				if (column.ValueType == typeof(string) || column.ValueType == typeof(DateTime))
				{
					indexColumns.Add(fieldName);
				}
			}
			return indexColumns.ToArray();
		}

		private string[] GetValueColumns(IList<string> fields)
		{
			var valueColumns = new List<string>();
			var numberColumns = source.NumericColumns;
			foreach (string fieldName in fields)
			{
				var column = source.GetColumnByName(fieldName);
				if (column == null)
				{
					throw new Exception("Cannot create reduced GenericTable from '" + source.Id + "' because it doesn't have column '" + fieldName + "'.");
				}

				// Numeric status comes from the source's own NumericColumns list, not from the
				// column's value type.
				if (numberColumns.Contains(column))
				{
					valueColumns.Add(fieldName);
				}
			}
			return valueColumns.ToArray();
		}

		private DynamicType GetReducedTableItemType(IList<string> fields)
		{
			var itemType = new DynamicType();
			foreach (string fieldName in fields)
			{
				var column = source.GetColumnByName(fieldName);
				if (column == null)
				{
					throw new Exception("Cannot create reduced GenericTable from '" + source.Id + "' because it doesn't have column '" + fieldName + "'.");
				}
				// The item type gets one property per requested field, in the requested order and
				// with the source column's value type.
				itemType.AddProperty(fieldName, column.ValueType);
			}
			return itemType;
		}

		private GenericPropertyInfo[] GetPropertyInfos(string[] columns)
		{
			var infos = new GenericPropertyInfo[columns.Length];
			for (int i = 0; i < infos.Length; i++)
			{
				// The same name-based property info serves both for reading source items and for
				// writing the new items.
				infos[i] = new GenericPropertyInfo(columns[i]);
			}
			return infos;
		}

		public override void Serialize(System.Xml.XmlElement parentNode)
		{
			XmlElement newNode = parentNode.OwnerDocument.CreateElement("GenericTableReduced");
			parentNode.AppendChild(newNode);

			var builder = new StringBuilder();
			foreach (string fieldName in fields)
			{
				builder.Append(fieldName);
				builder.Append(",");
			}

			// Fields are stored comma-joined, e.g. "Year,Product,Sales(number)".
			var fieldsString = builder.ToString().TrimEnd(',');
			newNode.SetAttribute("Id", Id);
			newNode.SetAttribute("Fields", fieldsString);
		}

		public static GenericTable Deserialize(XmlElement node, DashboardDataProvider dataProvider)
		{
			// Nodes with any other local name yield null.
			if (node.LocalName.ToString() != "GenericTableReduced")
			{
				return null;
			}

			var id = node.GetAttribute("Id");
			var fields = node.GetAttribute("Fields").Split(',');

			// The table is fetched from SimulatedDataManager by id and fields; no source table is
			// read here, and the data provider is not used.
			return SimulatedDataManager.GetSimulatedTableReduced(id, fields);
		}

		//
		//	IDataRefreshable methods
		//
		public void RefreshData()
		{
		
		}
	}
}
