/*
 * Extends Result with a settable list of DataParameter values carried alongside it.
 */
using System.Collections.Generic;
using static Velrania.Server.Indexes.DataItems;

namespace Velrania.Server.Core.Data
{
    public class ParameterizedResult : Result
    {
        public IList<DataParameter> Parameters { get; set; }
    }
}
