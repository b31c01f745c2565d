/*
 * Connection for the placeholder data source. It has no settings, and its test always returns
 * true.
 */
using Velrania.Server.Core.Attributes;

using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.Null
{
    [DataType("Null")]
    public class Connection : DataConnection
    {
        public override object Test()
        {
            return true;
        }
    }
}
