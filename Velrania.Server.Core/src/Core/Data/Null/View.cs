/*
 * Placeholder view that returns a single data item without data, named after the view and carrying
 * the view's Guid.
 */
using System;

using Velrania.Server.Core.Attributes;

namespace Velrania.Server.Core.Data.Null
{
    [DataType("Null")]
    public class View : DataView
    {
        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                var dataItems = new DataItem[]
                    {
                        new DataItem
                        {
                            DataType = "Null",
                            DocumentName = this.Name,
                            Guid = this.Guid
                        }
                    };

                // The item goes through TryAssignKpiDefault before it is cached in DataItems. If
                // that call throws, the exception message is returned instead.
                TryAssignKpiDefault(dataItems);

                DataItems = dataItems;

                return dataItems;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

    }
}
