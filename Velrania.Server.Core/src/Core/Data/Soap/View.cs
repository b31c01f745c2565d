/*
 * Calls a web service URL built from the connection's Url and returns the first table of its XML
 * response as one JSON DataItem. Parameters and the username are substituted into the URL, and
 * identifying headers are added. Basic authentication comes from the URL itself or from the
 * connection.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Raven.Imports.Newtonsoft.Json;
using System.Net;

namespace Velrania.Server.Core.Data.Soap
{
    [DataType("Soap")]
    public class View : DataView
    {
        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                DataSet data;
                using (var wc = new WebClient())
                {                    
                    var url = connection.Properties["Url"];
                    // Parameter values are URL-encoded. A {{ username }} placeholder is then
                    // replaced with the encoded username when one is given.
                    url = ApplyParameters(url, HttpUtility.UrlEncode);
                    if (username != null)
                        url = url.Replace("{{ username }}", HttpUtility.UrlEncode(username));
                    var uri = new Uri(url);
                    // These headers pass the connection, view, hub and user identifiers to the
                    // service.
                    wc.Headers.Add("velrania_dataconnectionid", DataConnectionId);
                    wc.Headers.Add("velrania_dataviewid", Id);
                    wc.Headers.Add("velrania_dataviewname", Name);
                    wc.Headers.Add("velrania_hubid", HubId);
                    wc.Headers.Add("velrania_userid", userid);
                    wc.Headers.Add("velrania_username", username);
                    // Credentials embedded in the URL take precedence and are sent exactly as
                    // written there, without unescaping. Otherwise both Username and Password must
                    // exist in the connection; the stored Password is used as is, so it must
                    // already be decrypted.
                    if (!string.IsNullOrEmpty(uri.UserInfo))
                    {
                        wc.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(uri.UserInfo)));
                    }
                    else if (connection.Properties.ContainsKey("Username") && connection.Properties.ContainsKey("Password"))
                    {
                        wc.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(connection.Properties["Username"] + ":" + connection.Properties["Password"])));
                    }
                    using (var stream = wc.OpenRead(uri))
                        data = Connection.LoadXmlData(stream);
                }
                bool complete;
                // Only the first table is serialized, up to maxrows rows.
                var json = data.Tables[0].DataTableToJson(maxrows, out complete);
                var overview = new DataItem[] { new DataItem { DataType = "Soap", DocumentName = Name, Guid = Guid, Data = json, IsComplete = !complete, Modified = DateTime.UtcNow } };
                DataItems = overview;
                return overview;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
