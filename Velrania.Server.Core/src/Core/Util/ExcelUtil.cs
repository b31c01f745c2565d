/*
 * Reads an uploaded xlsx stream into a GemBox workbook, then converts one worksheet's used cell
 * range into a DataTable.
 */
using GemBox.Spreadsheet;
using System.Data;
using System.IO;
using System.Web;

namespace Velrania.Server.Core.Util
{
    public class ExcelUtil
    {
        public static ExcelFile ParseExcelFile(Stream stream)
        {
            ExcelFile file = new ExcelFile();

            // Rewinds first, because the stream may already have been read to its end; this
            // requires a seekable stream.
            stream.Position = 0;
            file.LoadXlsx(stream, XlsxOptions.None);
            return file;
        }
        public static DataTable GetDataTable(ExcelWorksheet worksheet)
        {
            CellRange used = worksheet.GetUsedCellRange();
            return worksheet.CreateDataTable(used, ColumnTypeResolution.AutoPreferStringCurrentCulture, ExtractDataOptions.None, true);
        }
    }
}
