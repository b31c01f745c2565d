// Stand-in for GemBox.Spreadsheet (ExcelFile, SpreadsheetInfo, load options): loads the cell values of every
// worksheet of an xlsx stream through ExcelDataReader.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using ExcelDataReader;

namespace GemBox.Spreadsheet
{
	public static class SpreadsheetInfo
	{
		/// <summary>Accepts the library's licence call; this stand-in has no licensed features to unlock.</summary>
		public static void SetLicense(string serialKey)
		{
		}
	}

	public enum XlsxOptions
	{
		None = 0
	}

	public class LoadOptions
	{
		LoadOptions()
		{
		}

		public static LoadOptions XlsxDefault { get; } = new LoadOptions();
	}

	public sealed class ExcelWorksheetCollection : ReadOnlyCollection<ExcelWorksheet>
	{
		internal ExcelWorksheetCollection(IList<ExcelWorksheet> list)
			: base(list)
		{
		}
	}

	public sealed class ExcelFile
	{
		readonly List<ExcelWorksheet> sheets = new List<ExcelWorksheet>();

		public ExcelFile()
		{
			Worksheets = new ExcelWorksheetCollection(sheets);
		}

		public ExcelWorksheetCollection Worksheets { get; private set; }

		public static ExcelFile Load(Stream stream, LoadOptions options)
		{
			var file = new ExcelFile();
			file.LoadXlsx(stream, XlsxOptions.None);
			return file;
		}

		/// <summary>Replaces the worksheets with those of the xlsx stream, read from its current position; the stream stays open.</summary>
		public void LoadXlsx(Stream stream, XlsxOptions options)
		{
			var loaded = new List<ExcelWorksheet>();
			using (var reader = ExcelReaderFactory.CreateOpenXmlReader(stream, new ExcelReaderConfiguration { LeaveOpen = true }))
			{
				do
				{
					var rows = new List<object[]>();
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
					loaded.Add(new ExcelWorksheet(reader.Name, rows));
				}
				while (reader.NextResult());
			}
			sheets.Clear();
			sheets.AddRange(loaded);
		}
	}
}
