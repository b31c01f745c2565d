/*
 * Builds a RavenDB map-reduce index over data views. The map turns each view into a Result holding
 * its identifier, parameters, personalization flag and client caching flag. The reduce folds
 * Result entries back into the same Result shape. Field options then choose which of those values
 * queries can filter on and which they can read straight from the index.
 */
using Velrania.Server.Core.Data;
using Raven.Client.Indexes;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Indexes
{
    public class DataViewsLookup : AbstractIndexCreationTask<DataView, DataViewsLookup.Result>
    {
        public DataViewsLookup()
        {
            Map = dataviews => from dv in dataviews
                               select new Result
                               {
                                   IsPersonalized = dv.IsPersonalized,
                                   Guid = dv.Guid,
                                   AllowClientCaching = dv.AllowClientCaching,
                                   Parameters = dv.Parameters
                               };

            // Groups entries by all four values together and emits one Result per group, copied
            // from the key, so entries identical in every value collapse into one.
            Reduce = results => from result in results
                                group result by new Result
                                {
                                    IsPersonalized = result.IsPersonalized,
                                    Guid = result.Guid,
                                    AllowClientCaching = result.AllowClientCaching,
                                    Parameters = result.Parameters
                                } into g
                                select new Result
                                {
                                    IsPersonalized = g.Key.IsPersonalized,
                                    Guid = g.Key.Guid,
                                    AllowClientCaching = g.Key.AllowClientCaching,
                                    Parameters = g.Key.Parameters
                                };

            // Guid, parameters and the personalization flag are stored so they can be read back
            // from the index; AllowClientCaching is only indexed, so it can be filtered on but not
            // read back.
            Store(x => x.Guid, Raven.Abstractions.Indexing.FieldStorage.Yes);
            Store(x => x.Parameters, Raven.Abstractions.Indexing.FieldStorage.Yes);
            Store(x => x.IsPersonalized, Raven.Abstractions.Indexing.FieldStorage.Yes);
            Index(x => x.Guid, Raven.Abstractions.Indexing.FieldIndexing.Default);
            Index(x => x.AllowClientCaching, Raven.Abstractions.Indexing.FieldIndexing.Default);
        }

        public class Result
        {
            public string Guid { get; set; }

            public IEnumerable<DataParameter> Parameters { get; set; }

            public bool AllowClientCaching { get; set; }

            public bool IsPersonalized { get; set; }
        }
    }
}
