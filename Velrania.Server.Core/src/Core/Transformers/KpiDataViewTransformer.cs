/*
 * A RavenDB transformer over results of the SecureItemsLookup index, declaring a nested Result
 * type that carries the Data, Item and KpiId strings of each projected record: the KPI view's id,
 * its KpiType and its KpiId.
 */
#region

using System.Linq;
using Raven.Client.Indexes;
using Raven.Client.Linq;
using Velrania.Server.Core.Data;

#endregion

namespace Velrania.Server.Core.Transformers
{
    public class KpiDataViewTransformer : AbstractTransformerCreationTask<Velrania.Server.Indexes.SecureItemsLookup.Result>
    {
        public KpiDataViewTransformer()
        {
            TransformResults = results => from r in results
                                          let v = LoadDocument<DataView>(r.EntityId)
                                          select new { Data = v.Id, Item = v.KpiType, KpiId = v.KpiId };
        }

        #region Public Types and Interfaces

        public class Result
        {
            #region Public Properties

            public string Data { get; set; }

            public string Item { get; set; }

            public string KpiId { get; set; }

            #endregion
        }

        #endregion
    }
}
