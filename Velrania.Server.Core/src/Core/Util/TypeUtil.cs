/*
 * Uses reflection over the assembly that defines DataTypeAttribute to find the one DataConnection
 * or DataView subclass whose DataTypeAttribute name equals a given data type name.
 */
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Data;
using System;
using System.Linq;

namespace Velrania.Server.Core.Util
{
    public class TypeUtil
    {
        public static Type GetDataConnectionType(string datatypename)
        {
            // Single throws InvalidOperationException when no type or more than one type matches.
            // Attributes are read with inherit set to true, so a subclass of a tagged class also
            // matches the same name.
            return typeof(DataTypeAttribute).Assembly.GetTypes()
                .Where(x => x.IsSubclassOf(typeof(DataConnection)))
                .Where(x => 
                    x.GetCustomAttributes(typeof(DataTypeAttribute), true).Cast<DataTypeAttribute>().Any(t => t.GetName() == datatypename))
                .Single();
        }

        public static Type GetDataViewType(string datatypename)
        {
            return typeof(DataTypeAttribute).Assembly.GetTypes()
                .Where(x => x.IsSubclassOf(typeof(DataView)))
                .Where(x =>
                    x.GetCustomAttributes(typeof(DataTypeAttribute), true).Cast<DataTypeAttribute>().Any(t => t.GetName() == datatypename))
                .Single();
        }
    }
}
