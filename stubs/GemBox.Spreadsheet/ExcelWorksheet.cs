// Stand-in for GemBox.Spreadsheet (ExcelWorksheet, CellRange, data extraction): a worksheet's cell values and
// their conversion to a DataTable.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace GemBox.Spreadsheet
{
	public enum ColumnTypeResolution
	{
		/// <summary>A column whose values share one type gets that type; any other column is a string column,
		/// its values formatted with the current culture.</summary>
		AutoPreferStringCurrentCulture
	}

	[Flags]
	public enum ExtractDataOptions
	{
		None = 0
	}

	public sealed class CellRange
	{
		internal CellRange(int firstRow, int firstColumn, int lastRow, int lastColumn)
		{
			FirstRowIndex = firstRow;
			FirstColumnIndex = firstColumn;
			LastRowIndex = lastRow;
			LastColumnIndex = lastColumn;
		}

		public int FirstRowIndex { get; private set; }
		public int FirstColumnIndex { get; private set; }
		/// <summary>Below FirstRowIndex when the range holds no cell.</summary>
		public int LastRowIndex { get; private set; }
		public int LastColumnIndex { get; private set; }
	}

	public sealed class ExcelWorksheet
	{
		readonly List<object[]> rows;

		internal ExcelWorksheet(string name, List<object[]> rows)
		{
			Name = name;
			this.rows = rows;
		}

		public string Name { get; private set; }

		object Value(int row, int column)
		{
			var values = row < rows.Count ? rows[row] : null;
			var value = values != null && column < values.Length ? values[column] : null;
			return value as string == "" ? null : value;
		}

		/// <summary>The smallest range holding every cell that has a value.</summary>
		public CellRange GetUsedCellRange()
		{
			int firstRow = int.MaxValue, firstColumn = int.MaxValue, lastRow = -1, lastColumn = -1;
			for (int r = 0; r < rows.Count; r++)
				for (int c = 0; c < rows[r].Length; c++)
					if (Value(r, c) != null)
					{
						firstRow = Math.Min(firstRow, r);
						firstColumn = Math.Min(firstColumn, c);
						lastRow = Math.Max(lastRow, r);
						lastColumn = Math.Max(lastColumn, c);
					}
			return lastRow < 0 ? new CellRange(0, 0, -1, -1) : new CellRange(firstRow, firstColumn, lastRow, lastColumn);
		}

		/// <summary>
		/// One DataTable column per range column and one row per range row; with columnHeaders the first
		/// row names the columns (an empty or repeated header takes the column's letter). Empty cells are DBNull.
		/// </summary>
		public DataTable CreateDataTable(CellRange range, ColumnTypeResolution resolution, ExtractDataOptions options, bool columnHeaders)
		{
			var table = new DataTable(Name);
			int firstDataRow = range.FirstRowIndex + (columnHeaders ? 1 : 0);
			var culture = CultureInfo.CurrentCulture;

			for (int c = range.FirstColumnIndex; c <= range.LastColumnIndex && range.LastRowIndex >= range.FirstRowIndex; c++)
			{
				string name = columnHeaders ? Convert.ToString(Value(range.FirstRowIndex, c), culture) : null;
				if (string.IsNullOrEmpty(name) || table.Columns.Contains(name))
					name = ColumnLetter(c);

				var types = Enumerable.Range(firstDataRow, Math.Max(0, range.LastRowIndex - firstDataRow + 1))
					.Select(r => Value(r, c)).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
				table.Columns.Add(name, types.Count == 1 ? types[0] : typeof(string));
			}

			for (int r = firstDataRow; r <= range.LastRowIndex; r++)
			{
				var row = table.NewRow();
				for (int i = 0; i < table.Columns.Count; i++)
				{
					var value = Value(r, range.FirstColumnIndex + i);
					if (value == null)
						row[i] = DBNull.Value;
					else if (table.Columns[i].DataType == typeof(string))
						row[i] = Convert.ToString(value, culture);
					else
						row[i] = value;
				}
				table.Rows.Add(row);
			}
			return table;
		}

		static string ColumnLetter(int column)
		{
			string letters = "";
			for (int n = column + 1; n > 0; n = (n - 1) / 26)
				letters = (char)('A' + (n - 1) % 26) + letters;
			return letters;
		}
	}
}
