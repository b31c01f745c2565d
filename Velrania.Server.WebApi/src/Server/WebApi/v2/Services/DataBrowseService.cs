/*
 * Lists the children of a node in a hub's data hierarchy for the calling user. Each child's
 * colon-separated descriptor becomes a browse entry. Containers, connections and Excel or
 * FileSystem views become containers whose Location points back to this endpoint with the child as
 * parent, so a client can walk down the tree. View items and tables become items with an Id, and
 * descriptors that match no pattern are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Indexes;
using Velrania.Shared.Models.Dto.v2;

namespace Velrania.Server.WebApi.v2.Services
{
    [Auth.TokenRequestFilter]
    public class DataBrowseService : Service
    {
        readonly IDataService _data;

        public DataBrowseService(IDataService data)
        {
            this._data = data;
        }

        // GET
        //  Url: "/api2/query/data"
        //  Return code: 200 OK

        public object Get(DataBrowseRequest request)
        {
            // Account for /hub/ or not

            var hubid = request.Hub.StartsWith("hub/") ? request.Hub : "hub/" + request.Hub;
            // The hub id above is normalised to the hub/ form, and that form is also written into
            // every Location.
            var parent = request.Parent;

            // Request browsing

            var result = _data.Browse(Request.Items["uid"].ToString(), hubid, parent, false) as Indexes.DataHierarchy.Result;
            if (result == null)
                return new DataBrowseResponse { Items = new List<DataBrowseItem>() };

            // Process it

            var items = new List<DataBrowseItem>();
            // The first colon field of each child is its id, and the later fields depend on its
            // kind; the checks run in order and the first match wins.
            foreach (var c in result.Children)
            {
                // Data relationship container?

                var bits = c.Split(':');
                // For datacontainer/12:Sales in hub hub/x, the entry is named Sales and browses
                // /api2/data/browse?hub=hub/x&parent=datacontainer/12.
                if (bits[0].StartsWith("datacontainer/"))
                {
                    items.Add(new DataBrowseItem
                    {
                        Object = "container",
                        Type = "none",
                        Name = bits[1],
                        Location = string.Format("/api2/data/browse?hub={0}&parent={1}", hubid, bits[0])
                    });
                    continue;
                }

                // Data connection?

                if (bits[0].StartsWith("dataconnection/"))
                {
                    // A connection takes its name from the second field and its type from the
                    // third.
                    items.Add(new DataBrowseItem
                    {
                        Object = "container",
                        Type = bits[2],
                        Name = bits[1],
                        Location = string.Format("/api2/data/browse?hub={0}&parent={1}", hubid, bits[0])
                    });
                    continue;
                }

                // Excel / File view folder?

                if (bits[0].StartsWith("dataview/") && (bits[3].Contains("Excel") || bits[3].Contains("FileSystem")))
                {
                    // An Excel or FileSystem view is shown as a folder named by its third field,
                    // and the parent passed on is the view id joined to that name with a colon.
                    items.Add(new DataBrowseItem
                    {
                        Object = "container",
                        Type = bits[3],
                        Name = bits[2], // Actual filename
                        Location = string.Format("/api2/data/browse?hub={0}&parent={1}", hubid, bits[0] + ":" + bits[2])
                    });
                    continue;
                }
                    
                // Data view item?

                if (bits[0].StartsWith("dataview/") && bits.GetUpperBound(0) == 4)
                {
                    // Any other view becomes an item only when it has exactly five fields, since
                    // GetUpperBound(0) == 4 means five, and the fifth field is its Id.
                    items.Add(new DataBrowseItem
                    {
                        Object = "item",
                        Type = bits[3],
                        Name = bits[2],
                        Id = bits[4]
                    });
                    continue;
                }

                // SQL item?
                    
                if (bits[0].StartsWith("table/"))
                {
                    // A table becomes an item of type worksheet whose Id is the first field
                    // without its prefix: table/42 gives 42.
                    items.Add(new DataBrowseItem
                    {
                        Object = "item",
                        Type = "worksheet",
                        Name = bits[2],
                        Id = bits[0].Replace("table/", "")
                    });
                }
            }

            return new DataBrowseResponse { 
                Items = items
            };
        }
    }
}
