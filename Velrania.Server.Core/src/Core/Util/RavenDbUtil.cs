/*
 * Runs maintenance and admin calls against a RavenDB document store by one of two paths: an
 * embedded store is driven directly through its in-process DocumentDatabase, and a remote store
 * gets database commands or HTTP requests to its admin endpoints. CreateSecureJsonHttpRequest
 * builds each HTTP request with system credentials taken from SettingsUtil.
 * ExecuteSecureJsonHttpRequest sends that request and turns the JSON reply into a typed object
 * such as AdminStatistics.
 */
using Raven.Abstractions.Connection;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Connection;
using Raven.Client.Embedded;
using Raven.Imports.Newtonsoft.Json;
using Raven.Json.Linq;
using System;

namespace Velrania.Server.Core.Util
{
    public class RavenDbUtil
    {
        /// <summary>
        /// Built once, from the conventions of the first store passed to
        /// ExecuteSecureJsonHttpRequest, and reused for every later call, whatever store that call
        /// uses.
        /// </summary>
        private static JsonSerializer _serializer;
        public static void StopRavenDbIndexing(IDocumentStore store)
        {
            if (store is EmbeddableDocumentStore)
            {
                (store as EmbeddableDocumentStore).DocumentDatabase.StopIndexingWorkers();
            }
            else
            {
                // The returned task is not awaited, so the method returns before the remote server
                // acts on the command; StartIndexingAsync below behaves the same way.
                store.AsyncDatabaseCommands.StopIndexingAsync();
            }
        }

        public static void StartRavenDbIndexing(IDocumentStore store)
        {

            if (store is EmbeddableDocumentStore)
            {
                (store as EmbeddableDocumentStore).DocumentDatabase.SpinBackgroundWorkers();
            }
            else
            {
                store.AsyncDatabaseCommands.StartIndexingAsync();
            }
        }

        public static void ForceServerGC(IDocumentStore store)
        {
            if (store is EmbeddableDocumentStore)
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                (store as EmbeddableDocumentStore).DocumentDatabase.TransactionalStorage.ClearCaches();
                GC.WaitForPendingFinalizers();
            }
            else
            {
                RavenDbUtil.CreateSecureJsonHttpRequest(store, "GET", "/admin/gc").ExecuteRequest();
            }
        }

        public static AdminStatistics GetServerStats(IDocumentStore store)
        {
            return RavenDbUtil.ExecuteSecureJsonHttpRequest<AdminStatistics>(store, "GET", "/admin/stats");
        }

        public static HttpJsonRequest CreateSecureJsonHttpRequest(IDocumentStore store, string method, string url)
        {
            // Even an embedded store is reached over HTTP on localhost, using the port from the
            // dataport app setting.
            string baseuri = (store is EmbeddableDocumentStore) ? 
                String.Format("http://localhost:{0}", System.Configuration.ConfigurationManager.AppSettings[Const.DATAPORT_ID]) : 
                store.Url;

            // The user name is system/ plus the instanceid app setting, with a null password; if
            // the setting is missing, the null concatenates as empty and the user name is just
            // system/.
            var credentials = new OperationCredentials("system/" + SettingsUtil.INSTANCE_ID, null);
            // A slash is inserted only when url lacks a leading one, so admin/stats and
            // /admin/stats both become the base followed by /admin/stats.
            var fullurl = new Uri(String.Format("{0}{1}{2}", baseuri, url.StartsWith("/") ? "" : "/", url));
            return store.JsonRequestFactory.CreateHttpJsonRequest(
                new CreateHttpJsonRequestParams(null, fullurl.AbsoluteUri, method, credentials, store.Conventions));
        }

        public static T ExecuteSecureJsonHttpRequest<T>(IDocumentStore store, string method, string url)
        {
            if (_serializer == null)
            {
                _serializer = store.Conventions.CreateSerializer();
            }
            
            var request = RavenDbUtil.CreateSecureJsonHttpRequest(store, method, url);
            var json = request.ReadResponseJson();
            return _serializer.Deserialize<T>(new RavenJTokenReader(json));
        }
    }
}
