/*
 * Makes a worksheet name from a table's Id. It removes spaces, square brackets and dots, and turns
 * slashes into underscores. It then cuts the name to 31 characters and appends numbers until no
 * other table in the set has the same Id.
 */
namespace Velrania.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ComponentArt.Win.DataVisualization.Data;

    public static class Excel
    {
        private const int MaximumWorksheetIdLength = 31; // Excel limit for worksheet names is 31

        public static string CleanWorksheetId(IEnumerable<GenericTable> genericTables, GenericTable table)
        {
            string id = table.Id ?? "1";
            id = id.Replace(" ", string.Empty).Replace("/", "_").Replace("[", string.Empty).Replace("]", string.Empty).Replace(".", string.Empty);
            
            // Make sure we fit under the length limit:
            if (id.Length > MaximumWorksheetIdLength)
            {
                id = id.Substring(0, MaximumWorksheetIdLength);
            }

            // Make sure we don't have an id that's already in use:
            int appendage = 2;
            // Comparing by reference leaves the table itself out, so its own current Id does not
            // count as a clash. The other tables' Ids are compared raw, not cleaned.
            var strings = genericTables.Where(z => !((object)z == (object)table)).Select(o => o.Id).ToList();
            while (strings.Contains(id))
            {
                string append = appendage.ToString();

                // Numbers pile up on the current id rather than replacing the last one. If "Sales"
                // and "Sales2" are both taken, the result is "Sales23". Truncating before the
                // append keeps the total at 31 characters or less.
                if (id.Length + append.Length > MaximumWorksheetIdLength)
                {
                    id = id.Substring(0, MaximumWorksheetIdLength - append.Length);
                }

                id = id + append;
                appendage++;
            }
            return id;
        }
    }
}
