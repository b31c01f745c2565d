/*
 * Stands in for ComponentArt's CSVServices: detects a type per CSV column (double when every
 * non-empty cell parses as a number, else DateTime when every one parses as a date, else string;
 * null when the column has no non-empty cell) and turns text rows into typed cells. Text is read
 * with the invariant culture; an empty cell in a number or date column becomes null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace ComponentArt.Win.DataVisualization.Data
{
    public static class CSVServices
    {
        public static Type[] DetectTypesInCSV(List<string[]> rows, int columnCount)
        {
            var types = new Type[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                bool any = false, numbers = true, dates = true;
                foreach (var row in rows)
                {
                    if (i >= row.Length || string.IsNullOrEmpty(row[i]))
                        continue;
                    any = true;
                    double d;
                    DateTime t;
                    numbers = numbers && double.TryParse(row[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                    dates = dates && DateTime.TryParse(row[i], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t);
                }
                if (any)
                    types[i] = numbers ? typeof(double) : dates ? typeof(DateTime) : typeof(string);
            }
            return types;
        }

        public static Collection<object[]> CreateTableRows(List<string[]> rows, Type[] types)
        {
            var result = new Collection<object[]>();
            foreach (var row in rows)
            {
                var cells = new object[types.Length];
                for (int i = 0; i < types.Length; i++)
                {
                    string text = i < row.Length ? row[i] : null;
                    if (types[i] == typeof(double))
                        cells[i] = string.IsNullOrEmpty(text) ? null : (object)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    else if (types[i] == typeof(DateTime))
                        cells[i] = string.IsNullOrEmpty(text) ? null : (object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    else
                        cells[i] = text;
                }
                result.Add(cells);
            }
            return result;
        }
    }
}
