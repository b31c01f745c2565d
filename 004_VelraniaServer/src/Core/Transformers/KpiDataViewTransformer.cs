/*
 * A RavenDB transformer over results of the SecureItemsLookup index, declaring a nested Result
 * type that carries the Data, Item and KpiId strings of each projected record.
 */
#region

using Raven.Client.Indexes;
using Raven.Client.Linq;

#endregion

namespace Velrania.Server.Core.Transformers
{
    public class KpiDataViewTransformer : AbstractTransformerCreationTask<Velrania.Server.Indexes.SecureItemsLookup.Result>
    {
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
