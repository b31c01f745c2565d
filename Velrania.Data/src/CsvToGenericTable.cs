/*
 * Parses CSV text into a GenericTable whose rows are instances of a type built at run time. Read
 * wraps the string in a reader. ReadLocalCSV then fills the fieldNames, types and rows fields from
 * the parser and from CSVServices. Create turns those three fields into property definitions, row
 * instances and column metadata. Create reads all three fields, so it must only run after
 * ReadLocalCSV has filled them.
 */
namespace Velrania.Data
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using CsvHelper.Configuration;
    using CsvHelper;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;

    public class CsvToGenericTable : GenericTable
    {
        private string[] fieldNames;
        private Type[] types;
        private Collection<object[]> rows;

        public CsvToGenericTable()
        {
        }

        public void Read(string input)
        {
            using (StringReader reader = new StringReader(input))
            {
                this.ReadLocalCSV(reader);
            }

            this.Create();
        }

        private void Create()
        {
            Collection<object> rowInstances = new Collection<object>();

            DynamicType dynamicType = new DynamicType();
            for (int i = 0; i < this.fieldNames.Length; i++)
            {
                // A blank header becomes "Property" plus its index, so a blank third header gives
                // "Property2". The column Name and Label below still use the original header text.
                string fieldName = string.IsNullOrEmpty(this.fieldNames[i]) ? "Property" + i : this.fieldNames[i];
                // A column whose type was not detected falls back to string.
                Type type = this.types[i] ?? typeof(string);
                dynamicType.AddProperty(fieldName, type);
            }

            int numberOfProperties = dynamicType.NumberOfProperties;
            GenericPropertyInfo[] propertyInfos = dynamicType.GetProperties();
            for (int rowNumber = 0; rowNumber < this.rows.Count; rowNumber++)
            {
                object rowInstance = dynamicType.CreateInstance();
                for (int propertyNumber = 0; propertyNumber < numberOfProperties; propertyNumber++)
                {
                    // Values are matched to properties by position, so each row array from
                    // CSVServices.CreateTableRows is read in header order.
                    propertyInfos[propertyNumber].SetValue(rowInstance, this.rows[rowNumber][propertyNumber]);
                }

                rowInstances.Add(rowInstance);
            }

            this.Columns = new Collection<GenericTableColumn>();
            for (int i = 0; i < this.fieldNames.Length; i++)
            {
                this.Columns.Add(new GenericTableColumn
                {
                    Name = this.fieldNames[i],
                    ValueType = propertyInfos[i].PropertyType,
                    PropertyInfo = propertyInfos[i],
                    Label = this.fieldNames[i]
                });
            }

            this.Rows = rowInstances;
        }

        private void ReadLocalCSV(TextReader reader)
        {
            this.rows = new Collection<object[]>();

            CsvParser parser = new CsvParser(reader);

            // Get field names:
            this.fieldNames = this.GetFieldNamesFromFirstLine(parser.Read());

            List<string[]> stringTableRows = new List<string[]>();
            while (true)
            {
                string[] fields = parser.Read();
                if (fields == null)
                {
                    break;
                }

                // Trailing whitespace is removed from every field before type detection, so "12 "
                // is treated like "12". Leading whitespace is kept.
                for (int i = fields.Length - 1; i > -1; i--)
                {
                    fields[i] = fields[i].TrimEnd();
                }
                stringTableRows.Add(fields);
            }

            this.types = CSVServices.DetectTypesInCSV(stringTableRows, this.fieldNames.Length);
            this.rows = CSVServices.CreateTableRows(stringTableRows, this.types);
        }

        private string[] GetFieldNamesFromFirstLine(string[] fieldNames)
        {
            for (int i = 0; i < fieldNames.Length; i++)
            {
                // The names are changed in place. For example, "Price (USD)" becomes "Price  USD "
                // after the replacements and "Price  USD" after Trim.
                fieldNames[i] = fieldNames[i].Replace('$', '_').Replace("(", " ").Replace(")", " ").Replace(".", "_").Trim();
            }

            return fieldNames;
        }
    }
}
