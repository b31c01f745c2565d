/*
 * Turns each .xlsx workbook in the connection's folder into one data item per worksheet. Items
 * from earlier runs are kept in DataItems, and a workbook is parsed again only when no cached
 * entry matches its name and last write time. Guids recorded by UpdateGuids are reused for sheets
 * that reappear, so a sheet keeps its identifier across reloads. Any failure returns the exception
 * message instead of the item array.
 */
using System;
using System.IO;
using System.Linq;

using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Util;

using GemBox.Spreadsheet;

namespace Velrania.Server.Core.Data.FileSystem
{
    [DataType("FileSystem")]
    public class View : DataView
    {
        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                var path = connection.Properties["Path"];
                var fileinfos = new DirectoryInfo(path).GetFileSystemInfos("*.xlsx");

                // Before the folder is scanned, cached items are dropped unless their DocumentName
                // starts with one of the current file names, without extension, followed by " - ".
                DataItems = DataItems
                    .GroupBy(x => x.DocumentName)
                    .Where(x => fileinfos.Any(f => x.Key.StartsWith(f.Name.Replace(".xlsx", "") + " - ")))
                    .SelectMany(x => x).ToList();

                foreach (var fileinfo in fileinfos)
                {
                    // A workbook is skipped only when a cached group has one of its sheet names
                    // and its exact last write time.
                    if (DataItems.GroupBy(x => new { name = x.DocumentName, modified = x.Modified }).FirstOrDefault(x => x.Key.name.StartsWith(fileinfo.Name.Replace(".xlsx", "") + " - ") && x.Key.modified == fileinfo.LastWriteTime) == null)
                    {
                        var workbook = ExcelUtil.ParseExcelFile(File.OpenRead(fileinfo.FullName));
                        foreach (var sheet in workbook.Worksheets)
                        {
                            // The item name is the file name without its extension plus the sheet
                            // name, so sheet Q1 of Sales.xlsx becomes "Sales - Q1".
                            var documentName = fileinfo.Name.Replace(".xlsx", "");
                            var sheetName = sheet.Name;
                            var documentNameVal = string.Format("{0} - {1}", documentName, sheetName);

                            // Existing items get fresh data read without a row limit, while new
                            // items below are capped at maxrows.
                            var di = DataItems.SingleOrDefault(x => x.DocumentName == documentNameVal && x.Name == sheetName);
                            if (di != null)
                            {
                                di.Modified = fileinfo.LastWriteTime;
                                di.Data = ExcelUtil.GetDataTable(sheet).DataTableToJson();
                            }
                            else
                            {
                                // This lower-cased key matches the key UpdateGuids builds from
                                // DocumentName and Name.
                                var key = string.Format("{0}:{1}", documentNameVal, sheetName).ToLower();

                                string guid = null;
                                if(Guids.ContainsKey(key))
                                {
                                    guid = Guids[key];
                                }
                                else
                                {
                                    // A sheet not seen before gets a fresh Guid, formatted by
                                    // ToHexatridecimalString.
                                    guid = System.Guid.NewGuid().ToHexatridecimalString();
                                }

                                bool isComplete;
                                var data = ExcelUtil.GetDataTable(sheet).DataTableToJson(maxrows, out isComplete);

                                DataItems.Add(new DataItem
                                {
                                    Guid = guid,
                                    Name = sheet.Name,
                                    Modified = fileinfo.LastWriteTime,
                                    DocumentName = documentNameVal,
                                    DataType = "FileSystem",
                                    Data = data,
                                    IsComplete = !isComplete
                                });
                            }
                        }
                    }
                }

                return DataItems.ToArray<DataItem>();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Records each item's Guid under its lower-cased name key, keeping the first one stored.
        /// Calling this after a load lets later loads give reappearing sheets the same identifier.
        /// </summary>
        public override void UpdateGuids()
        {
            foreach (var di in DataItems)
            {
                var key = (di.DocumentName + ":" + di.Name).ToLower();

                if (!Guids.ContainsKey(key))
                {
                    Guids.Add(key, di.Guid);
                }
            }
        }
    }
}
