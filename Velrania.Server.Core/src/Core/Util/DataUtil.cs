/*
 * Converts tabular query results between ADO.NET tables or readers and JSON or CSV text, turns XML
 * schema sets into DataSets, and stores data-item text as database attachments. The JSON form is
 * an object holding the table Name, a Rows array of value arrays and a Columns array, where each
 * column has a name and one of four type names: Double, Boolean, DateTime or String. Every
 * serializer maps .NET types through GetColumnTypeName and converts each cell through
 * GetValueForType, so all numbers become doubles and string cells lose their line breaks. When a
 * column's declared type does not map, the first non-null cell decides its type, and columns that
 * never get one are typed String. The Stream and string overloads wrap the TextWriter overloads,
 * which page through the reader and report through truncated whether rows were left unwritten.
 */
using Velrania.Server.Core.Interfaces;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Imports.Newtonsoft.Json;
using Raven.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;

namespace Velrania.Server.Core.Util
{
    public static class DataUtil
    {
        /// <summary>
        /// Shape of the JSON table document. JsonConvert serializes and deserializes it directly,
        /// and the reader-based serializer writes the same property names (Name, Rows, Columns) by
        /// hand, so renaming a property here breaks the round trip between the two paths.
        /// </summary>
        private class JsonTable
        {
            /// <summary>
            /// Type holds Double, Boolean, DateTime or String once known, and stays null until a
            /// declared type or a first non-null cell has fixed it.
            /// </summary>
            public class Column
            {
                public string Name { get; set; }
                public string Type { get; set; }
            }

            /// <summary>
            /// Cell values of one row, in the same order as Columns.
            /// </summary>
            public class Row : List<object> { }

            public string Name { get; set; }
            public IEnumerable<Column> Columns { get; set; }
            public IEnumerable<Row> Rows { get; set; }
        }

        #region DataTable and JSON

        /// <summary>
        /// Pages over the rows in memory: startIndex is zero-based and numberOfRows of -1 means
        /// every row from startIndex to the end.
        /// </summary>
        public static string SerializeToJson(DataTable table, int startIndex = 0, int numberOfRows = -1)
        {
            List<JsonTable.Column> columns = new List<JsonTable.Column>();
            List<JsonTable.Row> rows = new List<JsonTable.Row>();

            int columnCount = table.Columns.Count;

            // Extract columns from table
            for (int i = 0; i < columnCount; i++)
            {
                DataColumn column = table.Columns[i];
                JsonTable.Column col = new JsonTable.Column
                {
                    Name = SanitizeColumnName(column.ColumnName),
                    Type = GetColumnTypeName(column.DataType, true),
                };

                columns.Add(col);
            }

            // Extract rows from table
            DataRowCollection drc = table.Rows;
            // Clamps the page to the table, e.g. startIndex 10, numberOfRows 5 and 12 rows gives
            // iMax 12, so only rows 10 and 11 are written; a startIndex past the end writes no
            // rows.
            int iMax = numberOfRows == -1 ? drc.Count : Math.Min(startIndex + numberOfRows, drc.Count);
            for (int i = startIndex; i < iMax; i++)
            {
                DataRow row = drc[i];
                JsonTable.Row r = new JsonTable.Row();
                for (int j = 0; j < columnCount; j++)
                {
                    object val = row[j];
                    JsonTable.Column c = columns[j];

                    // If the type of the column isn't defined, get it from the value of the first cell
                    if (c.Type == null && val != null && val != DBNull.Value)
                        c.Type = GetColumnTypeName(val.GetType(), false);
                    
                    // Add the value in the correct type, to the row
                    r.Add(GetValueForType(val, c.Type, SanitizeStringValue));
                }

                // Add the row
                rows.Add(r);
            }

            // If columns were not typed, type them as strings
            for (int i = 0; i < columnCount; i++)
            {
                // Columns whose cells were all null or DBNull never got a type; String is the
                // fallback the readers expect.
                if (columns[i].Type == null)
                    columns[i].Type = GetColumnTypeName(typeof(string), false);
            }
            
            // Populate a JSON table
            JsonTable jt = new JsonTable
            {
                Name = table.TableName,
                Rows = rows,
                Columns = columns
            };
                        
            // Finally, serialize the JSON table as JSON
            string json = JsonConvert.SerializeObject(jt);

            // Return value
            return json;
        }

        /// <summary>
        /// Convenience overload for callers that do not need to know whether the page was cut
        /// short.
        /// </summary>
        public static string SerializeToJson(
            this IDataReader reader,
            string tableName,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            bool truncated;
            return SerializeToJson(reader, tableName, out truncated, startIndex, numberOfRows, ignoreColumns);
        }

        public static string SerializeToJson(
            this IDataReader reader,
            string tableName,
            out bool truncated,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            using (StringWriter outputWriter = new StringWriter())
            {
                SerializeToJson(outputWriter, reader, tableName, out truncated, startIndex, numberOfRows, ignoreColumns);
                return outputWriter.ToString();
            }
        }

        public static void SerializeToJson(
            Stream outputStream,
            IDataReader reader,
            string tableName,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            bool truncated;
            SerializeToJson(outputStream, reader, tableName, out truncated, startIndex, numberOfRows, ignoreColumns);
        }

        /// <summary>
        /// Disposing the StreamWriter flushes it and also closes outputStream, so the caller cannot
        /// write more to that stream afterwards.
        /// </summary>
        public static void SerializeToJson(
            Stream outputStream,
            IDataReader reader,
            string tableName,
            out bool truncated,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            using (StreamWriter outputWriter = new StreamWriter(outputStream))
            {
                SerializeToJson(outputWriter, reader, tableName, out truncated, startIndex, numberOfRows, ignoreColumns);
            }
        }

        public static void SerializeToJson(
            TextWriter textWriter,
            IDataReader reader,
            string tableName,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            bool truncated;
            SerializeToJson(textWriter, reader, tableName, out truncated, startIndex, numberOfRows, ignoreColumns);
        }

        /// <summary>
        /// Streams the reader straight to JSON without building a DataTable; the column list is
        /// taken from the schema table before any row is read, and the Columns property is written
        /// last so types inferred from cells can still be recorded.
        /// </summary>
        public static void SerializeToJson(
            TextWriter textWriter,
            IDataReader reader,
            string tableName,
            out bool truncated,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            // Since we can only pass in a reader, not the table constructed so far, so we need to construct the schema 
            // of the table ourselves
            List<JsonTable.Column> columns = new List<JsonTable.Column>();
            // The schema table has one row per result column in ordinal order, with the column's
            // name and .NET type in the named columns.
            DataTable schemaTable = reader.GetSchemaTable();
            int colNameColumn = schemaTable.Columns.IndexOf("ColumnName");
            int dataTypeColumn = schemaTable.Columns.IndexOf("DataType");
            int totalCols = schemaTable.Rows.Count;
            // Maps each reader ordinal to its index in columns, or to -1 when the column is
            // ignored, so later reads can skip it without matching names again.
            List<int> columnsToRead = new List<int>();
            for (int i = 0; i < totalCols; i++)
            {
                DataRow drSchemaRow = schemaTable.Rows[i];
                string columnName = (drSchemaRow[colNameColumn] as string) ?? "";

                // Ignoring is by substring, e.g. an entry "Id" drops both "Id" and "UserId".
                if (ignoreColumns != null && ignoreColumns.Any(x => columnName.Contains(x)))
                {
                    columnsToRead.Add(-1);    // Mark this column as to be ignored later while reading data rows
                    continue;
                }

                // Counts only kept columns, so an unnamed column is numbered by its position among
                // the kept ones, e.g. the third kept column becomes Column3.
                int currentIndex = columns.Count;
                columnsToRead.Add(currentIndex);

                if (String.IsNullOrEmpty(columnName))  // Work around unnamed columns
                    columnName = String.Format("Column{0}", currentIndex + 1);

                // Set the column name and type
                columns.Add(new JsonTable.Column
                {
                    Name = SanitizeColumnName(columnName),
                    Type = GetColumnTypeName((drSchemaRow[dataTypeColumn] as Type), true),
                });
            }
            
            // JsonTextWriter closes the underlying text writer by default when it is disposed.
            using (JsonTextWriter writer = new JsonTextWriter(textWriter))
            {
                // Start writing the JSON Table document
                writer.WriteStartObject();

                // Write the table name
                writer.WritePropertyName("Name");
                writer.WriteValue(tableName);

                // Start writing the rows of the table                
                writer.WritePropertyName("Rows");
                writer.WriteStartArray();
                truncated = false;
                while (reader.Read())
                {
                    // Reads and discards the first startIndex rows; the post-decrement means
                    // startIndex 2 skips exactly two rows.
                    if (startIndex-- > 0) continue;

                    // Have we reached the end?
                    if (numberOfRows-- == 0)
                    {
                        // Check if there are more rows, set truncated accordingly.
                        truncated = reader.Read();
                        break;
                    }

                    writer.WriteStartArray();

                    object val;
                    int realIndex;
                    JsonTable.Column c;
                    // Walks reader ordinals, which line up with the schema rows, so columnsToRead
                    // can be indexed directly.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        realIndex = columnsToRead[i];
                        if (realIndex == -1) continue;  // Skip columns that were not included when reading

                        c = columns[realIndex];
                        val = reader.GetValue(i);

                        // If the type of the column isn't defined, get it from the value of the first cell
                        if (c.Type == null && val != null && val != DBNull.Value)
                            c.Type = GetColumnTypeName(val.GetType(), false);

                        // Get the correct typed value, and write it to the output
                        writer.WriteValue(GetValueForType(val, c.Type, SanitizeStringValue));
                    }

                    writer.WriteEndArray();
                }
                // Rows are closed before Columns is written because cell values may still have
                // fixed some column types while streaming.
                writer.WriteEndArray();

                // If columns were not typed, type them as strings
                for (int i = 0; i < columns.Count; i++)
                {
                    if (columns[i].Type == null)
                        columns[i].Type = GetColumnTypeName(typeof(string), false);
                }

                // Write the columns and finish the object
                writer.WritePropertyName("Columns");
                // Serializes the same Column objects JsonConvert uses for the DataTable path, so
                // both produce identical column entries.
                new JsonSerializer().Serialize(writer, columns);

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Returns a JSON scalar when the table has exactly one row and an array otherwise, e.g.
        /// three rows give [a,b,c] and no rows give [].
        /// </summary>
        public static string SerializeFirstColumnToJson(DataTable table)
        {
            // Only the first column is to be extracted
            List<object> values = new List<object>();
            foreach (DataRow row in table.Rows)
                values.Add(row[0]);

            // Serialize the values as an array always, unless there is only one value, in which case
            // a scalar is returned.
            return (values.Count == 1)
                ? JsonConvert.SerializeObject(values[0])
                : JsonConvert.SerializeObject(values.ToArray(), new JsonSerializerSettings { Culture = CultureInfo.InvariantCulture });
        }

        public static string SerializeFirstColumnToJson(
            this IDataReader reader,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            bool truncated;
            return SerializeFirstColumnToJson(reader, out truncated, startIndex, numberOfRows, ignoreColumns);
        }

        public static string SerializeFirstColumnToJson(
            this IDataReader reader,
            out bool truncated,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            using (StringWriter outputWriter = new StringWriter())
            {
                SerializeFirstColumnToJson(outputWriter, reader, out truncated, startIndex, numberOfRows, ignoreColumns);
                return outputWriter.ToString();
            }
        }

        public static void SerializeFirstColumnToJson(
            Stream outputStream,
            IDataReader reader,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            bool truncated;
            SerializeFirstColumnToJson(outputStream, reader, out truncated, startIndex, numberOfRows, ignoreColumns);
        }

        public static void SerializeFirstColumnToJson(
            Stream outputStream,
            IDataReader reader,
            out bool truncated,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            using (StreamWriter outputWriter = new StreamWriter(outputStream))
            {
                SerializeFirstColumnToJson(outputWriter, reader, out truncated, startIndex, numberOfRows, ignoreColumns);
            }
        }

        public static void SerializeFirstColumnToJson(
            TextWriter textWriter,
            IDataReader reader,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            bool truncated;
            SerializeFirstColumnToJson(textWriter, reader, out truncated, startIndex, numberOfRows, ignoreColumns);
        }

        /// <summary>
        /// Writes the first non-ignored column as a scalar when the page holds one value, or as an
        /// array otherwise; rows before startIndex are consumed first, so the schema is read after
        /// those rows.
        /// </summary>
        public static void SerializeFirstColumnToJson(
            TextWriter textWriter,
            IDataReader reader,
            out bool truncated,
            int startIndex = 0,
            int numberOfRows = -1,
            IEnumerable<string> ignoreColumns = null)
        {
            using (JsonTextWriter writer = new JsonTextWriter(textWriter))
            {
                truncated = false;

                bool empty = false;
                // If the reader runs out while skipping, empty forces an empty array below.
                while (startIndex-- > 0)
                {
                    if (!reader.Read())
                    {
                        empty = true;
                        break;
                    }
                }

                DataTable schemaTable = reader.GetSchemaTable();
                int colNameColumn = schemaTable.Columns.IndexOf("ColumnName");

                int firstColumn = -1;
                int totalCols = schemaTable.Rows.Count;
                // With ignore entries, picks the first column whose name contains none of them; if
                // every column is ignored, firstColumn stays -1 and an empty array is written.
                if (ignoreColumns != null && ignoreColumns.Count() != 0)
                {
                    for (int i = 0; i < totalCols; i++)
                    {
                        DataRow drSchemaRow = schemaTable.Rows[i];
                        string columnName = (drSchemaRow[colNameColumn] as string) ?? "";

                        if (ignoreColumns == null || !ignoreColumns.Any(x => columnName.Contains(x)))
                        {
                            firstColumn = i;
                            break;
                        }
                    }
                }
                else if (totalCols != 0)
                {
                    firstColumn = 0;
                }

                // Any of these conditions writes []. The numberOfRows decrement here spends one
                // unit of the page on the first value, so numberOfRows 0 gives an empty array.
                if (empty || numberOfRows-- == 0 || firstColumn == -1 || !reader.Read() || reader.FieldCount == 0)
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                    return;
                }

                // Find the first row of data
                object sample = reader.GetValue(firstColumn);

                // Does the first row have more rows after it?
                bool hasMore = reader.Read();
                if (!hasMore || numberOfRows == 0)
                {
                    // There is only one row, so we output a scalar
                    truncated = hasMore;
                    writer.WriteValue(sample);
                    return;
                }

                // Ok so we're going to output an array
                writer.WriteStartArray();
                writer.WriteValue(sample);
                // Trace with numberOfRows 3: the first value is sample, the loop writes rows two
                // and three while the counter goes 2 to 1 and 1 to 0, and if a fourth row is read
                // the counter hits 0 and truncated is set.
                do
                {
                    if (numberOfRows-- == 0)
                    {
                        truncated = true;
                        break;
                    }

                    writer.WriteValue(reader.GetValue(firstColumn));
                }
                while (reader.Read());
                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Rebuilds a DataTable from the JSON table form; any failure, from malformed JSON to a
        /// null document or a value its column cannot hold, is swallowed and gives null.
        /// </summary>
        public static DataTable DeserializeFromJson(string jsonData)
        {
            try
            {
                // Attempt to deserialize the JSON data as a JSON table first.
                JsonTable jtable = JsonConvert.DeserializeObject<JsonTable>(jsonData);

                DataTable dataTable = new DataTable();
                dataTable.TableName = jtable.Name;

                // Get the list of columns in the JSON table
                IEnumerable<JsonTable.Column> jcolumns = jtable.Columns;
                // Without a Columns property the result is an empty table that carries only the
                // name; rows are read only when columns exist.
                if (jcolumns != null)
                {
                    // Create columns in the given order
                    foreach (JsonTable.Column jcolumn in jcolumns)
                    {
                        // Type names are mapped by GetColumnType, so anything but Double, Boolean
                        // or DateTime becomes a String column.
                        DataColumn column = new DataColumn
                        {
                            ColumnName = jcolumn.Name,
                            DataType = GetColumnType(jcolumn.Type),
                        };
                        dataTable.Columns.Add(column);
                    }

                    // Create rows, one by one
                    IEnumerable<JsonTable.Row> jrows = jtable.Rows;
                    if (jrows != null)
                    {
                        foreach (JsonTable.Row jrow in jrows)
                        {
                            // Add the row to the DataTable
                            object[] row = jrow.ToArray();
                            // Values arrive as the types Json.NET parsed; the DataTable converts
                            // them to the column types and stores null as DBNull.
                            dataTable.Rows.Add(row);
                        }
                    }
                }

                // Return value
                return dataTable;
            }
            catch { }

            return null;
        }

        #endregion

        #region DataTable and CSV

        /// <summary>
        /// Writes a header line of quoted, sanitized column names and then one line per row in the
        /// same page window as the JSON table serializer.
        /// </summary>
        public static string SerializeToCsv(DataTable table, int startIndex = 0, int numberOfRows = -1)
        {
            StringBuilder csv = new StringBuilder();

            int columnCount = table.Columns.Count;
            string[] fields = new string[columnCount];
            string[] columnTypeNames = new string[columnCount];

            // Fill the headers of the CSV
            DataColumn column;
            for (int i = 0; i < columnCount; i++)
            {
                column = table.Columns[i];

                columnTypeNames[i] = GetColumnTypeName(column.DataType, true);
                // Header cells are always formatted as strings, so they are quoted and have dots,
                // brackets and line breaks handled like text.
                fields[i] = FormatCsvField(column.ColumnName, typeof(string).Name, SanitizeColumnName);   // We treat column names as strings
            }
            // fields is reused for every row; each slot is overwritten before the join, so no
            // value leaks from one line into the next.
            csv.AppendLine(String.Join(",", fields));

            // Fill the output with the rows of data
            DataRowCollection drc = table.Rows;
            // Same clamping as the JSON version: numberOfRows -1 means all rows from startIndex.
            int iMax = numberOfRows == -1 ? drc.Count : Math.Min(startIndex + numberOfRows, drc.Count);
            for (int i = startIndex; i < iMax; i++)
            {
                DataRow row = drc[i];
                for (int j = 0; j < columnCount; j++)
                {
                    object val = row[j];
                    // If the type of the column isn't defined, get it from the value of the first cell
                    if (columnTypeNames[j] == null && val != null && val != DBNull.Value)
                        columnTypeNames[j] = GetColumnTypeName(val.GetType(), false);
                    
                    // Null cells become empty fields before typeName is consulted, so a column
                    // still without a type is only formatted once a non-null value has set it.
                    fields[j] = FormatCsvField(row[j], columnTypeNames[j], SanitizeStringValue);
                }
                csv.AppendLine(String.Join(",", fields));
            }

            return csv.ToString();
        }

        /// <summary>
        /// Reads all of the CSV into memory, infers each column's type from every non-empty cell,
        /// then converts the cells into a typed DataTable; empty input gives a table with no
        /// columns.
        /// </summary>
        public static DataTable DeserializeFromCsv(string csvData)
        {
            DataTable table = new DataTable();
            StringReader rdr = new StringReader(csvData);

            // We first retrieve the entire CSV file into an intermediate data structure, once retrieved, all the fields
            // are accessible via indexers (columns and rows).
	        var fileData = ReadCsvData(rdr);
            var rawData = fileData.Item2;
            var fieldNames = fileData.Item1;

            // Null when the input has no first line at all.
            if (fieldNames != null)
            {
                int fieldCount = fieldNames.Length;

                // We figure out the underlying types of the fields in the file.
                var columnTypes = DetectCsvTypes(rawData, fieldCount);

                // We will need the names of the underlying types
                string[] columnTypeNames = new string[fieldCount];

                // Now we create the extracted data table with column names and types as the first
                // row of the extracted data.
                for (int i = 0; i < fieldCount; i++)
                {
                    var type = columnTypes[i];
                    DataColumn dc = new DataColumn
                    {
                        ColumnName = fieldNames[i],
                        DataType = type
                    };
                    table.Columns.Add(dc);

                    // Record the corresponding column type name
                    columnTypeNames[i] = type.Name;
                }

                // Having added the columns to the data table, now we add the actual extracted data
                // drop it into the extracted datatable.
                if (fieldCount > 0)
                {
                    object[] rowData;
                    foreach (var row in rawData)
                    {
                        rowData = new object[fieldCount];

                        for (int i = 0; i < fieldCount; i++)
                            rowData[i] = GetValueForType(row[i], columnTypeNames[i]);

                        table.Rows.Add(rowData);
                    }
                }
            }
            

            return table;
        }

        /// <summary>
        /// Formats one CSV cell by type name: null and DBNull become an empty unquoted field,
        /// doubles are unquoted and everything else is quoted.
        /// </summary>
        static string FormatCsvField(object value, string typeName, Func<string, string> strSanitizer = null)
        {
            if (strSanitizer == null) strSanitizer = NoOpStringSanitizer;

            if (value == null || value == DBNull.Value)
                return String.Empty;

            switch (typeName.ToLower())
            {
                case "double":
                    // Unquoted, using the current culture's number format.
                    return value.ToString();

                case "boolean":
                    return "\"" + value.ToString() + "\"";

                case "datetime":
                    // The "O" round-trip format keeps full precision and the DateTimeKind.
                    return "\"" + ((value is DateTimeOffset) ? ((DateTimeOffset)value).ToString("O") : ((DateTime)value).ToString("O")) + "\"";

                default:
                    // Sanitizes and then doubles any quotes, e.g. He said "hi" becomes "He said
                    // ""hi""".
                    return "\"" + strSanitizer(value.ToString()).Replace("\"", "\"\"") + "\"";
            }
        }

        /// <summary>
        /// Returns the split header line and every data row; headers is null for empty input, and
        /// then no rows are kept.
        /// </summary>
        static Tuple<string[], List<string[]>> ReadCsvData(TextReader reader)
        {
            var csvData = new List<string[]>();

            // Get the headers first
            string line = reader.ReadLine();
            var headers = line != null ? SplitCsvLine(line) : null;

            // Now read the rest of the file
            string[] row;
            while ((line = reader.ReadLine()) != null)
            {
                // Note: the trimming is in place because the CSV file may contain extra
                // spaces at the start or end of the line (e.g. empty rows), which
                // can throw off the regular expression based parser.
                row = SplitCsvLine(line.Trim());

                // Cells may be empty too, so ignore that too
                // We will add rows only if they have the required
                // amount of columns or more
                if (row != null && headers != null && row.Length >= headers.Length)
                    csvData.Add(row);
            }

            return new Tuple<string[], List<string[]>>(headers, csvData);
        }

        /// <summary>
        /// Chooses a type per column: a candidate wins only if every non-empty cell parses as it,
        /// otherwise the column is String.
        /// </summary>
        static Type[] DetectCsvTypes(List<string[]> rawData, int fieldCount)
        {
            // A ratio of 1 means all non-empty cells must match; a lower value would allow a share
            // of non-matching cells.
            const double threshold = 1;
            var fieldTypes = new Type[fieldCount];

            // Order matters: the strict comparison below keeps the earlier type on a tie, so a
            // column that parses fully as both double and DateTime becomes Double.
            var typeDictionary = new Type[] { typeof (double), typeof (DateTime), typeof (bool) };
            var typeMatchCounts = new int[typeDictionary.Length, fieldCount];
            int[] nonEmptyFieldCount = new int[fieldCount];
            Array.Clear(nonEmptyFieldCount, 0, nonEmptyFieldCount.Length);

            foreach (var row in rawData)
            {
                for (int i = 0; i < fieldCount; i++)
                {
                    var value = row[i];

                    if (string.IsNullOrEmpty(value))
                        continue;

                    nonEmptyFieldCount[i]++;

                    double doubleValue;
                    if (double.TryParse(value, out doubleValue))
                        ++typeMatchCounts[0, i];

                    DateTime dateValue;
                    // Parsed with the current culture; values whose date part is DateTime.MinValue
                    // are not counted as dates.
                    if (DateTime.TryParse(value, out dateValue) && dateValue.Date != DateTime.MinValue)
                        ++typeMatchCounts[1, i];

                    bool boolValue;
                    if (bool.TryParse(value, out boolValue))
                        ++typeMatchCounts[2, i];
                }
            }

            for (int i = 0; i < fieldCount; i++)
            {
                // Determine which type matches all the values (above a threshold)
                int max = 0;
                Type type = null;

                for (int j = 0; j < typeDictionary.Length; j++)
                {
                    if (typeMatchCounts[j, i] > max)
                    {
                        max = typeMatchCounts[j, i];
                        type = typeDictionary[j];
                    }
                }

                // E.g. cells "1.5", "2" and "" give 2 non-empty and 2 double matches, ratio 1, so
                // Double; "1.5" and "abc" give 1 of 2, so String; an all-empty column is String.
                fieldTypes[i] = (nonEmptyFieldCount[i] > 0 && (double)max / nonEmptyFieldCount[i] >= threshold)
                    ? type : typeof (string);
            }

            return fieldTypes;
        }

        /// <summary>
        /// Splits on commas outside quotes, trims each field and strips one pair of surrounding
        /// quotes; returns null when every field is empty, e.g. for ",," or a blank line.
        /// </summary>
        static string[] SplitCsvLine(string line)
        {
            string[] fields = FieldNames.Split(line);
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                if (!string.IsNullOrEmpty(field))
                {
                    field = fields[i].Trim();

                    // The length check keeps a lone quote character from being treated as both its
                    // opening and closing quote.
                    if (field.StartsWith("\"") && field.EndsWith("\"") && field.Length > 1)
                    {
                        field = field.Substring(1, field.Length - 2);
                        fields[i] = field;
                    }
                }
            }

            // if none of the fields has data, then return null
            foreach(var field in fields)
                if(!string.IsNullOrEmpty(field))
                    return fields;

            return null;
        }
        
        /// <summary>
        /// A comma, with any surrounding spaces, separates fields only if an even number of quotes
        /// follows it up to the end of the line, meaning it is outside quotes; a,"b,c",d splits
        /// into a, "b,c" and d.
        /// </summary>
        private static readonly Regex FieldNames = new Regex(
                                              @"(?x)            # enable comments and ignore spaces
                                                       \s*,\s*                 # match a comma possibly enclosed by spaces
                                                       (?=                     # start positive look ahead
                                                       (?:[^""]*""[^""]*"")*   # match an even number of double quotes with zero or more non-quotes before, or in between
                                                       [^""]*                  # match zero or more non-quotes
                                                       $                       # match the end of the line
                                                       )                       # stop positive look ahead",
        RegexOptions.Singleline);
       
        #endregion

        #region XML Schema

        /// <summary>
        /// Serializes the schemas to XML text and has the DataSet parse that text, building tables
        /// and relations from the schema.
        /// </summary>
        public static DataSet ToDataSet(this XmlSchemaSet xmlSchemaSet)
        {
            DataSet ds = new DataSet();
            string output = xmlSchemaSet.GetString();
            ds.ReadXmlSchema(new StringReader(output));
            return ds;
        }

        /// <summary>
        /// StringWriter reports UTF-16 as its encoding; overriding it makes the XmlWriter write the
        /// given encoding in the XML declaration.
        /// </summary>
        sealed class StringWriterWithEncoding : StringWriter
        {
            readonly Encoding _encoding;

            public StringWriterWithEncoding(Encoding encoding)
            {
                this._encoding = encoding;
            }

            public override Encoding Encoding { get { return this._encoding; } }
        }

        /// <summary>
        /// Writes the schemas of one fixed target namespace, indented and with an XML declaration,
        /// into a string; schemas in other namespaces are left out.
        /// </summary>
        static string GetString(this XmlSchemaSet xmlSchemaSet)
        {
            var xmlWriterSettings = new XmlWriterSettings()
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };

            using (var stringWriter = new StringWriterWithEncoding(Encoding.UTF8))
            {
                using (var writer = XmlWriter.Create(stringWriter, xmlWriterSettings))
                {
                    foreach (XmlSchema xmlSchema in xmlSchemaSet.Schemas("http://www.velrania.com/item"))
                    {
                        xmlSchema.Write(writer);
                    }
                }

                return stringWriter.ToString();
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Case-sensitive: any other name, including null, maps to String.
        /// </summary>
        static Type GetColumnType(string type)
        {
            switch (type)
            {
                case "Double":
                    return typeof(Double);

                case "Boolean":
                    return typeof(Boolean);

                case "DateTime":
                    return typeof(DateTime);

                default:
                    return typeof(String);
            }
        }

        /// <summary>
        /// Folds .NET types into the four JSON and CSV type names; all numeric types become Double.
        /// With allowNull true an unmapped type gives null so callers can infer from data,
        /// otherwise it gives String.
        /// </summary>
        private static string GetColumnTypeName(Type type, bool allowNull)
        {
            string typeName = (type != null) ? type.Name : null;

            switch (typeName)
            {
                case "SByte":
                case "Byte":
                case "Int16":
                case "UInt16":
                case "Int32":
                case "UInt32":
                case "Int64":
                case "UInt64":
                case "Single":
                case "Double":
                case "Decimal":
                    return typeof (Double).Name;

                case "Boolean":
                    return typeof (Boolean).Name;

                case "DateTime":
                case "DateTimeOffset":
                    return typeof (DateTime).Name;

                case "Char":
                case "String":
                    return typeof (String).Name;

                default:
                    if (!allowNull)
                        return typeof (String).Name;

                    break;
            }

            return null;
        }

        /// <summary>
        /// Converts a cell to the CLR value for a type name, parsing text with the current culture
        /// when the value is not already of that type; a value that does not parse throws.
        /// </summary>
        private static object GetValueForType(object value, string type, Func<string, string> strSanitizer = null)
        {
            if (strSanitizer == null) strSanitizer = NoOpStringSanitizer;

            // Null or DBNull are interpreted as null
            // Empty strings are (by design) preserved as strings
            // Empty strings of other types are treated as nulls
            if (value == null || value == DBNull.Value || (String.IsNullOrEmpty(value.ToString()) && type != "String")) 
                return null;

            // Return / convert value if appropriate type.
            switch (type)
            {
                case "Double":
                    // Whole numbers and decimals are parsed from their string form, so they come
                    // back as doubles.
                    return (value is Double)
                        ? SanitizeDoubleValue((Double)value)
                        : SanitizeDoubleValue(Double.Parse(value.ToString()));

                case "Boolean":
                    return (value is Boolean) ? (Boolean) value : Boolean.Parse(value.ToString());

                case "DateTime":
                    return (value is DateTime) ? (DateTime) value : DateTime.Parse(value.ToString());

                default:
                    return strSanitizer(value.ToString());
            }
        }

        /// <summary>
        /// E.g. "a.b[c]" becomes "a_bc"; null throws, which is why the reader path substitutes ""
        /// for missing names first.
        /// </summary>
        static string SanitizeColumnName(string columnName)
        {
            if (columnName == null)
                throw new ArgumentNullException("columnName");

            return (columnName.Replace(".", "_").Replace("[", "").Replace("]", ""));
        }

        static string SanitizeStringValue(string value)
        {
            // Each line break becomes one space, e.g. "a\r\nb" becomes "a b".
            return value.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        }

        static string NoOpStringSanitizer(string s)
        {
            return s;
        }

        /// <summary>
        /// Infinities become 0; NaN passes through unchanged.
        /// </summary>
        static object SanitizeDoubleValue(double d)
        {
            return double.IsInfinity(d) ? (double)0 : d;
        }
        
        #endregion

        #region Attachments

        /// <summary>
        /// Stores the item's text as the attachment under key and then clears it from the item; an
        /// item with null data stores nothing.
        /// </summary>
        public static void PersistDataItemAsAttachment(IDocumentStore store, string key, IDataItem dataitem)
        {
            if (dataitem.Data == null)
                return;

            RavenJObject metadata = new RavenJObject();

            // Length is counted in characters; text longer than 1024 is gzip-compressed and
            // flagged in the metadata so readers know to decompress.
            if (dataitem.Data.Length > 1024)
            {
                metadata.Add("gzip", true);
                using (Stream stream = CompressionUtil.CreateGZipCompressionStream(dataitem.Data, true))
                {
                    store.DatabaseCommands.PutAttachment(key, null, stream, metadata);
                    stream.Close();
                }
            }
            else
            {
                using (var stream = new MemoryStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(dataitem.Data);
                    writer.Flush();

                    // The writer left the position at the end, so it is rewound before upload.
                    stream.Seek(0, SeekOrigin.Begin);
                    store.DatabaseCommands.PutAttachment(key, null, stream, metadata);
                }
            }

            // Clear out the data on the item as we'd persisted them as an attachment
            dataitem.Data = null;
        }

        /// <summary>
        /// Loads the attachment's text back into the item, decompressing when the gzip flag is set;
        /// when no attachment exists the item's data is left unchanged.
        /// </summary>
        public static void MaterializeDataItemFromAttachment(IDocumentStore store, string key, IDataItem dataitem)
        {
            Attachment attachment = store.DatabaseCommands.GetAttachment(key);
            if (attachment != null)
            {
                using (Stream inputStream = attachment.Data())
                {
                    // Attachments without a gzip entry are read as plain text.
                    bool isCompressed = attachment.Metadata["gzip"] != null && attachment.Metadata["gzip"].Value<bool>();
                    if (isCompressed)
                    {
                        dataitem.Data = CompressionUtil.DecompressGzipStream(inputStream);
                    }
                    else
                    {
                        using (StreamReader reader = new StreamReader(inputStream))
                        {
                            dataitem.Data = reader.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the attachment's content to outputStream, decompressed when flagged, without
        /// holding it as a string; a missing attachment writes nothing.
        /// </summary>
        public static void StreamDataItemFromAttachment(Stream outputStream, IDocumentStore store, string key, IDataItem dataitem)
        {
            Attachment attachment = store.DatabaseCommands.GetAttachment(key);
            if (attachment != null)
            {
                using (Stream inputStream = attachment.Data())
                {
                    bool isCompressed = attachment.Metadata["gzip"] != null && attachment.Metadata["gzip"].Value<bool>();
                    if (isCompressed)
                    {
                        CompressionUtil.DecompressGzipStream(inputStream, outputStream);
                    }
                    else
                    {
                        inputStream.CopyTo(outputStream);
                    }
                }
            }
        }

        #endregion
    }
}
