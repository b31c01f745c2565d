/*
 * Serializes DataTable contents to JSON through DataUtil, optionally cutting the table to a
 * maximum row count and reporting whether it did. The two shorter overloads pass -1, meaning no
 * limit, into the three-argument version.
 */
using System;
using System.CodeDom;
using System.Data;
using System.Globalization;
using System.CodeDom.Compiler;
using Velrania.Server.Core.Util;
using Microsoft.CSharp;

namespace Velrania.Server.Core.Extensions
{
    public static class DataTableExtensions
    {
        public static string DataTableToJson(this DataTable datatable)
        {
            return DataTableToJson(datatable, -1);
        }

        public static string DataTableToJson(this DataTable datatable, int maxRows)
        {
            bool dummy;
            return DataTableToJson(datatable, maxRows, out dummy);
        }

        public static string DataTableToJson(this DataTable datatable, int maxRows, out bool maxRowsExceeded)
        {
            maxRowsExceeded = false;

            DataTable limitedTable = null;
            // A negative maxRows turns the limit off. With maxRows 2 and 5 rows, Clone copies only
            // the schema, the loop copies rows 0 and 1, and maxRowsExceeded becomes true. With
            // maxRows 0 the result is an empty table.
            if (maxRows >= 0 && datatable.Rows.Count > maxRows)
            {
                maxRowsExceeded = true;
                limitedTable = datatable.Clone();
                foreach (var row in datatable.Rows)
                {
                    if (limitedTable.Rows.Count >= maxRows) break;
                    limitedTable.Rows.Add(((DataRow)row).ItemArray);
                }
            }
            // When no cut was needed, the original table is serialized as it is.
            return DataUtil.SerializeToJson(limitedTable ?? datatable, 0, -1);
        }

        static string ConvertToString(object field)
        {
            if (field is DateTime)
                return ((DateTime)field).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(field, CultureInfo.InvariantCulture);
        }

        public static string DataTableFirstColumnToJson(this DataTable datatable)
        {
            return DataUtil.SerializeFirstColumnToJson(datatable);
        }
    }
}
