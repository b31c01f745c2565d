/*
 * OData connection whose only special handling is the Password property. Encrypt and Decrypt
 * replace it in place with CryptoUtil output made with the given key, and skip it when it is
 * absent. Calls should alternate, because calling either one twice transforms the value twice.
 */
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;

using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.OData
{
    [DataType("OData")]
    public class Connection : DataConnection
    {
        public override void Encrypt(string key)
        {
            var password = Properties.GetPossiblyNullDictionaryValue("Password");
            if(password != null)
            {
                Properties["Password"] = CryptoUtil.Encrypt(password, key);
            }
        }

        public override void Decrypt(string key)
        {
            var password = Properties.GetPossiblyNullDictionaryValue("Password");
            if(password != null)
            {
                Properties["Password"] = CryptoUtil.Decrypt(password, key);
            }
        }
    }
}
