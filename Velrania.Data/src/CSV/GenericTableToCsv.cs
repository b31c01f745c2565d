/*
 * Writes a GenericTable as CSV text, with one header record of column labels and then one record
 * per row. DateTime values use the round-trip "o" format, strings go through ToString, and any
 * other value is passed to CsvHelper's WriteField as it is.
 */
namespace Velrania.Data.CSV
{
    using System;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;

    public class GenericTableToCsv 
    {
        public string Convert(GenericTable gt)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();

            var writer = new CsvHelper.CsvWriter(sw);
            // A null table gives an empty string, with no header record.
            if (gt == null)
                return string.Empty;

            foreach (var column in gt.Columns)
            {
                writer.WriteField(column.Label);
            }
            writer.NextRecord();

            object value;
            foreach (DynamicInstance row in gt.Rows)
            {
                value = null;
                foreach (var column in gt.Columns)
                {
                    value = column.GetValue(row);

                    if (column.PropertyInfo.PropertyType == typeof(DateTime))
                    {
                        var dt = (DateTime)value;
                        // The "o" format writes an ISO 8601 form such as
                        // yyyy-MM-ddTHH:mm:ss.fffffffK, which keeps the ticks and the kind.
                        writer.WriteField(dt.ToString("o"));
                    }

                    else if (column.PropertyInfo.PropertyType == typeof(string))
                        writer.WriteField(value == null ? string.Empty : value.ToString());

                    else
                        writer.WriteField(value);
                }
                writer.NextRecord();
            }
            // The StringWriter has collected the header and every row, and its text is the result.
            return sw.ToString();

        }
    }
}
