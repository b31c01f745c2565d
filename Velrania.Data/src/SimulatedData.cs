/*
 * Generates tables of simulated rows from a list of column descriptions plus a start, an end and a
 * time unit, and builds a second table that sums the numeric columns of an existing table for each
 * distinct combination of its string and date columns. SimulatedGenericTable.PopulateData parses
 * the settings, builds a dynamic row type and samples one row per time node, or one per region
 * when a string column exists, then hands the rows to CreateFrom. Serialize writes the settings as
 * XML, and Deserialize reads them back and repopulates at once. GenericTableReduced does all its
 * grouping in its constructor, so the source must already hold its rows.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
namespace Velrania.Data
{
	public class SimulatedGenericTable : GenericTableFromIEnumerable, IDataRefreshable
	{

		static Dictionary<string, GenericTable> tables = new Dictionary<string, GenericTable>();
		static Dictionary<string, GenericTable> reducedTables = new Dictionary<string, GenericTable>();

		/// <summary>
		/// Starts with no columns; StartTime, EndTime and InputDataTimeUnit must be set and
		/// PopulateData called before the table holds any rows.
		/// </summary>
		public SimulatedGenericTable()
		{
			SimulatedColumns = new Collection<SimulatedColumn>();
			Attributes["type"] = "Simulated";
		}
		public Collection<SimulatedColumn> SimulatedColumns { get; private set; }
		public string StartTime { get; set; }
		public string EndTime { get; set; }
		private TimeContext timeContext;
		private DateTime ActualStartTime;
		private DateTime ActualEndTime;
		/// <summary>
		/// Created on first read if unset. PopulateData samples its nodes from a fresh TimeContext
		/// of its own, so this property has no effect on the generated rows.
		/// </summary>
		public TimeContext TimeContext
		{
			get
			{
				if (timeContext == null)
				{
					timeContext = new ComponentArt.Win.DataVisualization.Common.TimeContext();
				}
				return timeContext;
			}
			set
			{
				timeContext = value;
			}
		}



		/// <summary>
		/// Replaces any earlier rows through CreateFrom. Throws when the time unit is None, when a
		/// time string is empty, or when a time string does not parse as a DateTime.
		/// </summary>
		public void PopulateData()
		{
			
			var distinctColumnName = "Date";
			string regionColumnName = null;

			// The first Date column names the timestamp column; if there is none, the name stays
			// "Date".
			foreach (var column in SimulatedColumns)
			{
				if (column.ColumnType == SimulatedColumnKind.DateCoordinate)
				{
					distinctColumnName = column.Name;
					break;
				}
			}
			
			Collection<SimulatedVariable> simulatedVariables = new Collection<SimulatedVariable>();
			int setIndex = 0;
			// Numeric columns get SetNumber 0, 1, 2 and so on, in their order among the numeric
			// columns. A String column becomes a region variable, and the last such column is the
			// one remembered as the region column.
			foreach(var column in SimulatedColumns)
			{
				if(column.ColumnType == SimulatedColumnKind.Numeric)
				{
					simulatedVariables.Add(new SimulatedNumericVariable { VariableName = column.Name, SetNumber = setIndex++, StartingValue = column.StartValue, EndingValue = column.EndValue,
						Variation = column.Variation });
				}
				else if (column.ColumnType == SimulatedColumnKind.String)
				{
					simulatedVariables.Add(new SimulatedRegionVariable { VariableName = column.Name});
					regionColumnName = column.Name;
				}

			}
			if (InputDataTimeUnit == TimeUnit.None)
			{
				throw new Exception("TimeUnit not set on KPIDataSample.");
			}
			if (String.IsNullOrEmpty(StartTime))
			{
				throw new Exception("StartTime not set on KPIDataSample.");
			}
			if (String.IsNullOrEmpty(EndTime))
			{
				throw new Exception("EndTime not set on KPIDataSample.");
			}

			if (!DateTime.TryParse(StartTime, out ActualStartTime))
			{
				throw new Exception("StartTime not valid in KPIDataSample.");
			}

			if (!DateTime.TryParse(EndTime, out ActualEndTime))
			{
				throw new Exception("EndTime not valid in KPIDataSample.");
			}

			
			var dt = new DynamicType();
			
			dt.AddProperty(distinctColumnName, typeof(DateTime));
			var distinctColumn = new GenericPropertyInfo(distinctColumnName);
			
			
			// properties[j] lines up with simulatedVariables[j], so the fill loops below use one
			// index for both.
			GenericPropertyInfo[] properties = new GenericPropertyInfo[simulatedVariables.Count];

			for (int j = 0; j < simulatedVariables.Count; j++)
			{
				var simVar = simulatedVariables[j];
				if (simVar is SimulatedNumericVariable)
				{
					if ((simVar as SimulatedNumericVariable).SetNumber < 0)
                    {
						(simVar as SimulatedNumericVariable).SetNumber = j;
                    }
					dt.AddProperty(simVar.VariableName, typeof(double));
					properties[j] = new GenericPropertyInfo(simVar.VariableName);
				}
				else if(simVar is SimulatedRegionVariable)
				{
					dt.AddProperty(simVar.VariableName, typeof(string));
					properties[j] = new GenericPropertyInfo(simVar.VariableName);
				}
			}
			// One node per InputDataTimeUnit step between the parsed start and end times; each
			// node becomes one row, or one row per region.
			var tmpContext = new TimeContext();
			var tl = tmpContext.LevelMap[InputDataTimeUnit];
			var sampleNodes = tl.GetNodes(tmpContext, ActualStartTime, ActualEndTime);
			var nodeCount = sampleNodes.Length;


			// With 5 nodes the step is 0.25, so in the single-series case x takes the values 0,
			// 0.25, 0.5, 0.75 and 1.
			double step = 1.0 / (nodeCount - 1); // normalize x-axis to range of  0..1
			
			double x = 0.0;
			var col = new Collection<object>();
			if (regionColumnName != null)
			{
				var i = 0;
				// Every entry of Countries, followed by every entry of States, gets a full run of
				// nodeCount rows with the string column set to that entry.
				foreach(var r in SimulatedRegionVariable.Countries.Concat(SimulatedRegionVariable.States))
				{
					x = 0.0;
					for (i = 0; i < nodeCount; i++)
					{
						var obj = dt.CreateInstance();
						// Each row is stamped at the middle of its node: a node spanning 31 days
						// is stamped 15.5 days after its start.
						distinctColumn.SetValue(obj, sampleNodes[i].Start + TimeSpan.FromDays((sampleNodes[i].End - sampleNodes[i].Start).TotalDays * 0.5));
						for (int j = 0; j < simulatedVariables.Count; j++)
						{
							if (simulatedVariables[j] is SimulatedNumericVariable)
							{
								properties[j].SetValue(obj, (simulatedVariables[j] as SimulatedNumericVariable).Value(x));
							}
							else if (simulatedVariables[j] is SimulatedRegionVariable)
							{
								properties[j].SetValue(obj, r);
							}
						}
						x += step;
						col.Add(obj);
					}
				}
			}
			else
			{

				// Without a string column there is exactly one row per node.
				for (var i = 0; i < nodeCount; i++)
				{
					var obj = dt.CreateInstance();
					distinctColumn.SetValue(obj, sampleNodes[i].Start + TimeSpan.FromDays((sampleNodes[i].End - sampleNodes[i].Start).TotalDays * 0.5));
					for (int j = 0; j < simulatedVariables.Count; j++)
					{
						if (simulatedVariables[j] is SimulatedNumericVariable)
						{
							properties[j].SetValue(obj, (simulatedVariables[j] as SimulatedNumericVariable).Value(x));
						}
					}
					x += step;
					col.Add(obj);
				}
			}
			CreateFrom(col);
		}

		/// <summary>
		/// Writes the start and end times that PopulateData parsed, so it must be called after
		/// populating. Each column element carries its name and kind, and Numeric columns also
		/// carry their start, end and variation.
		/// </summary>
		public override void Serialize(XmlElement parentNode)
		{
			XmlElement groot = parentNode.OwnerDocument.CreateElement("SimulatedGenericTable");
			parentNode.AppendChild(groot);
			groot.SetAttribute("Id", this.Id);
			groot.SetAttribute("StartTime", this.ActualStartTime.ToString("yyyy-MM-dd HH:mm:s"));
			groot.SetAttribute("EndTime", this.ActualEndTime.ToString("yyyy-MM-dd HH:mm:s"));
			groot.SetAttribute("InputDataTimeUnit", this.InputDataTimeUnit.ToString());
			foreach (var column in this.SimulatedColumns) {
				var celem = parentNode.OwnerDocument.CreateElement("SimulatedColumn");
				groot.AppendChild(celem);
				celem.SetAttribute("Name", column.Name);
				celem.SetAttribute("ColumnType", column.ColumnType.ToString());
				if(column.ColumnType == SimulatedColumnKind.Numeric)
				{
					celem.SetAttribute("StartValue", column.StartValue.ToString());
					celem.SetAttribute("EndValue", column.EndValue.ToString());
					celem.SetAttribute("Variation", column.Variation.ToString());
				}

				var attr = GenericTableSerializer.SerializeAttributes(this.Attributes, parentNode.OwnerDocument.CreateElement("Attributes"));
				celem.AppendChild(attr);
			}
			var e = GenericTableSerializer.SerializeAttributes(this.Attributes, parentNode.OwnerDocument.CreateElement("Attributes"));
			
			groot.AppendChild(e);
		}

		/// <summary>
		/// Returns null for any other element name. Enum.Parse throws on an unknown time unit or
		/// column kind. A missing or unparsable StartValue, EndValue or Variation becomes 0,
		/// because TryParse sets its output to 0 on failure. The table is populated before it is
		/// returned.
		/// </summary>
		public static SimulatedGenericTable Deserialize(XmlElement node)
		{
			if (node.LocalName.ToString() != "SimulatedGenericTable")
			{
				return null;
			}

			var t = new SimulatedGenericTable();
			t.Id = node.GetAttribute("Id");
			t.StartTime = node.GetAttribute("StartTime");
			t.EndTime = node.GetAttribute("EndTime");
			t.InputDataTimeUnit = (TimeUnit)Enum.Parse(typeof(TimeUnit), node.GetAttribute("InputDataTimeUnit"));
			

			foreach (XmlElement item in node.GetElementsByTagName("SimulatedColumn"))
			{
				var subnode = item as XmlElement;
				if (subnode != null)
				{
					
					var column = new SimulatedColumn
					{
						Name = subnode.GetAttribute("Name"),
						ColumnType = (SimulatedColumnKind)Enum.Parse(typeof(SimulatedColumnKind), subnode.GetAttribute("ColumnType"))

					};
					double startVal,endVal,variation;
					Double.TryParse(subnode.GetAttribute("StartValue"), out startVal);
					Double.TryParse(subnode.GetAttribute("EndValue"), out endVal);
					Double.TryParse(subnode.GetAttribute("Variation"), out variation);
					column.StartValue = startVal;
					column.EndValue = endVal;
					column.Variation = variation;
					t.SimulatedColumns.Add(column);
				}
			}
			t.PopulateData() ;
			return t;
		}

		/// <summary>
		/// Rebuilds every row from the current columns and time settings.
		/// </summary>
		public void RefreshData()
		{
			
			PopulateData();
		}
	}

	/// <summary>
	/// Describes one generated column. A numeric column starts at StartValue 30, EndValue 90 and
	/// Variation 30 unless these are set, and PopulateData passes all three to its numeric
	/// variable.
	/// </summary>
	public class SimulatedColumn
	{
		public SimulatedColumn()
		{
			StartValue = 30;
			EndValue = 90;
			Variation = 30;
		}
		/// <summary>
		/// KeyColumn name or GroupColumn in an aggregate table.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Category or Value column in an aggregate table.
		/// </summary>
		public SimulatedColumnKind ColumnType { get; set; }
		public double StartValue { get; set; }
		public double EndValue { get; set; }
		public double Variation { get; set; }
		public double Volatility { get; set; }
	}

	/// <summary>
	/// Groups the source rows by the listed string and DateTime columns and sums the listed numeric
	/// columns within each group. All rows are built in the constructor.
	/// </summary>
	public class GenericTableReduced : GenericTableFromIEnumerable, IDataRefreshable, ISelfPopulatingGenericTable
	{
		private GenericTable source;
		private IList<string> fields;

		public GenericTableReduced(GenericTable source, IList<string> fields)
		{
			this.source = source;
			this.fields = fields;
		
			CreateFrom(CreateInput());
		}

		/// <summary>
		/// Dictionary key for one combination of grouping values. Equality compares position by
		/// position with object.Equals, so a null matches a null. The hash XORs the element hashes,
		/// with null counted as 0, so equal keys always hash alike; (A, B) and (B, A) share a hash
		/// but remain distinct keys.
		/// </summary>
		private class IndexFields
		{
			public object[] Fields { get; private set; }
			public IndexFields(object[] fields)
			{
				Fields = fields;
			}
			public override int GetHashCode()
			{
				int hash = 0;
				foreach (var field in Fields)
				{
					hash ^= field == null ? 0 : field.GetHashCode();
				}
				return hash;
			}
			public override bool Equals(object obj)
			{
				IndexFields that = obj as IndexFields;
				if (that == null)
				{
					return false;
				}
				else
				{
					var thatFields = that.Fields;
					if (thatFields.Length != Fields.Length) return false;
					for (int i = 0; i < Fields.Length; i++)
					{
						if (!object.Equals(Fields[i], thatFields[i]))
						{
							return false;
						}
					}
					return true;
				}
			}
		}

		/// <summary>
		/// Example: fields {Region, Sales} over rows (East, 10), (East, 5), (West, 7) give (East,
		/// 15) and (West, 7). The first row of a group supplies the array that later rows of that
		/// group add into in place. Output follows dictionary enumeration and is not sorted.
		/// </summary>
		IEnumerable CreateInput()
		{
			var col = new Collection<object>();
			string[] indexColumns = GetIndexColumns(fields);
			string[] valueColumns = GetValueColumns(fields);
			GenericPropertyInfo[] indexProperties = GetPropertyInfos(indexColumns);
			GenericPropertyInfo[] valueProperties = GetPropertyInfos(valueColumns);

			int numberIndexColumns = indexColumns.Length;
			int numberValueColumns = valueColumns.Length;

			Dictionary<IndexFields, double[]> dictionary = new Dictionary<IndexFields, double[]>();

			foreach (var obj in source)
			{
				var indexFields = new object[numberIndexColumns];
				var valueFields = new double[numberValueColumns];
				for (int i = 0; i < numberIndexColumns; i++)
				{
					indexFields[i] = indexProperties[i].GetValue(obj);
				}
				for (int i = 0; i < numberValueColumns; i++)
				{
					valueFields[i] = Convert.ToDouble(valueProperties[i].GetValue(obj));
				}

				IndexFields index = new IndexFields(indexFields);
				double[] dataStored;
				if (dictionary.TryGetValue(index, out dataStored))
				{
					// add in data values
					for (int i = 0; i < numberValueColumns; i++)
					{
						dataStored[i] += valueFields[i];
					}
				}
				else
				{
					// add new index
					dictionary.Add(index, valueFields);
				}
			}

			// now can clear into GenericTable
			var dt = GetReducedTableItemType(fields);
			indexProperties = GetPropertyInfos(indexColumns);
			valueProperties = GetPropertyInfos(valueColumns);
			foreach (var pair in dictionary)
			{
				var obj = dt.CreateInstance();
				for (int i = 0; i < numberIndexColumns; i++)
				{
					indexProperties[i].SetValue(obj, pair.Key.Fields[i]);
				}
				for (int i = 0; i < numberValueColumns; i++)
				{
					valueProperties[i].SetValue(obj, pair.Value[i]);
				}
				col.Add(obj);
			}

			return col;
		}

		/// <summary>
		/// A field counts as a grouping column only when its source column holds string or DateTime
		/// values; any name missing from the source throws.
		/// </summary>
		private string[] GetIndexColumns(IList<string> fields)
		{
			var l = new List<string>();

			foreach (var field in fields)
			{
				var column = source.GetColumnByName(field);
				if (column == null)
				{
					throw new Exception("Cannot create reduced GenericTable from '" + source.Id + "' because it doesn't have column '" + field + "'.");
				}
				if (column.ValueType == typeof(string) || column.ValueType == typeof(DateTime))
				{
					l.Add(field);
				}
			}

			return l.ToArray();
		}

		/// <summary>
		/// A field counts as a value column only when the source lists its column among
		/// NumericColumns.
		/// </summary>
		private string[] GetValueColumns(IList<string> fields)
		{
			var l = new List<string>();
			var numericColumns = source.NumericColumns;
			
			foreach (var field in fields)
			{
				var column =  source.GetColumnByName(field);
				if(column == null)
				{
					throw new Exception("Cannot create reduced GenericTable from '" + source.Id + "' because it doesn't have column '" + field + "'.");
				}

				if (numericColumns.Contains(column))
				{
					l.Add(field);
				}
			}

			return l.ToArray();
		}

		/// <summary>
		/// Gives the result row type one property per listed field, using the value type of the
		/// source column.
		/// </summary>
		private DynamicType GetReducedTableItemType(IList<string> fields)
		{
			DynamicType dt = new DynamicType();

			foreach (var field in fields)
			{
				var column = source.GetColumnByName(field);
				if (column == null)
                {
					throw new Exception("Cannot create reduced GenericTable from '" + source.Id + "' because it doesn't have column '" + field + "'.");
				}
				dt.AddProperty(field, column.ValueType);
			}

			return dt;
		}

		private GenericPropertyInfo[] GetPropertyInfos(string[] columns)
		{
			// very useful for getting PropertyInfos based on a set of column name strings
			GenericPropertyInfo[] p = new GenericPropertyInfo[columns.Length];

			for (int i = 0; i < p.Length; i++)
			{
				p[i] = new GenericPropertyInfo(columns[i]);
			}
			return p;
		}

		/// <summary>
		/// Writes only the Id and the field names joined by commas, for example "Region,Sales"; the
		/// source table is not written.
		/// </summary>
		public override void Serialize(XmlElement parentNode)
		{
			XmlElement groot = parentNode.OwnerDocument.CreateElement("GenericTableReduced");
			parentNode.AppendChild(groot);
			string st = "";
			foreach (string s in fields)
			{
				st = st + s + ",";
			}
			st=st.TrimEnd(',');
			groot.SetAttribute("Id", this.Id);
			groot.SetAttribute("Fields", st);
			
		}

		public static GenericTable Deserialize(XmlElement node)
		{
			// Returns null for any other element name.
			if (node.LocalName.ToString() != "GenericTableReduced")
			{
				return null;
			}

			var id = node.GetAttribute("Id");
			string[] s = null;
			String subfieldstr = node.GetAttribute("Fields");
			s = subfieldstr.Split(',');
			throw new Exception("SimulatedGenericTable serialization not implemented.");

		}

		public void RefreshData()
		{
			
		}
	}
}
