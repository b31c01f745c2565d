/*
 * Builds a table of numbered upgrade steps that move the RavenDB store forward to CurrentVersion.
 * Each entry's key is a schema version, and its delegate makes that version's changes and then
 * returns the same number. Steps work in three ways: server-side scripted or typed patches
 * selected through the Raven/DocumentsByEntityName index, index definitions pushed with
 * ExecuteIndex, and per-document passes that open a short session per document or per page. Most
 * per-document passes share PerformForAll, which walks one ID prefix by position and saves only
 * when its callback asks to. Later steps read fields that earlier ones write, such as the
 * AuthorizationPath values of step 28 used by the grants of steps 29 and 30. Running the steps out
 * of key order would therefore read fields that are not yet present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Assets;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using Velrania.Server.Service.Updates.MapUpdate;
using Ionic.Zip;
using NLog;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.UniqueConstraints;
using Raven.Json.Linq;

namespace Velrania.Server.Service.Updates
{
    /// <summary>
    /// Holds no state besides the logger and the version constant; every step closes over the store
    /// passed to GetSchemaUpdates.
    /// </summary>
    public static class SchemaUpdates
    {
        /// <summary>
        /// Shared NLog logger used by the long-running steps to report per-document progress, and
        /// to record per-item failures that are logged and not rethrown.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Equals the highest key in the dictionary that GetSchemaUpdates builds, 62, so a new step
        /// needs both a new key and a matching value here.
        /// </summary>
        public static readonly int CurrentVersion = 62;

        /// <summary>
        /// Creates the step table afresh on each call. No step runs until its delegate is invoked,
        /// and each delegate opens its own sessions from store instead of sharing one.
        /// </summary>
        public static Dictionary<int, Func<int>> GetSchemaUpdates(IDocumentStore store)
        {
            // Keys run from 2 to 62 with no gaps, and every delegate returns its own key, so a
            // caller can record the version reached after each call.
            return new Dictionary<int, Func<int>>()
            {
                { 2, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            // WaitForNonStaleIndexes is called before the bulk patch and again after
                            // it, bracketing the index-driven update.
                            session.Advanced.WaitForNonStaleIndexes();

                            // Two typed patches are applied to every matching document. The first
                            // sets a top-level IsRealtime to false. The second is a Modify on the
                            // DataItems array whose AllPositions flag applies the nested Set to
                            // each element. A view with three items ends with IsRealtime false on
                            // the view and on all three items.
                            var UpdateByIndexPatches = new PatchRequest[]
                            {
                                new PatchRequest {
                                    Type = PatchCommandType.Set,
                                    Name = "IsRealtime",
                                    Value = new RavenJValue(false)
                                },
                                new PatchRequest {
                                    Type = PatchCommandType.Modify,
                                    Name = "DataItems",
                                    AllPositions = true,
                                    Nested = new[]
                                    {
                                        new PatchRequest {
                                            Type = PatchCommandType.Set,
                                            Name = "IsRealtime",
                                            Value = new RavenJValue(false)
                                        }
                                    }
                                }
                            };

                            // Runs on the server over the built-in Raven/DocumentsByEntityName
                            // index and selects documents by the ID prefix dataview/. The final
                            // true lets the bulk operation run even while that index is stale.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                "Raven/DocumentsByEntityName",
                                new IndexQuery { Query = "__document_id: dataview/*" },
                                UpdateByIndexPatches,
                                true);

                            session.Advanced.WaitForNonStaleIndexes();

                            return 2;
                        }
                    }
                },
                { 3, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            session.Advanced.WaitForNonStaleIndexes();

                            // Walks the tags in each matching document's
                            // Raven-Document-Authorization metadata. The callback leaves empty or
                            // null tags alone and appends a trailing slash to the others, so hub/1
                            // becomes hub/1/ while hub/1/ stays as it is.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                "Raven/DocumentsByEntityName",
                                new IndexQuery { Query = "__document_id: user/* OR __document_id: dashboard/* __document_id: dashboardgroup/* OR __document_id: usergroup/* __document_id: datacontainer/* OR __document_id: dataconnection/* OR __document_id: hub/*" },
                                new ScriptedPatchRequest {
                                    Script = @"this['@metadata']['Raven-Document-Authorization'].Tags.Map(function(i) {
                                    if (i && i[i.length-1] != '/')
                                        i = i + '/';
                                    return i;
                                    })"
                                },
                                true);

                            session.Advanced.WaitForNonStaleIndexes();

                            // Applies the same trailing-slash rule one level deeper: each entry of
                            // the document's Permissions array has its Tags put through the slash
                            // test, and the entry itself is returned.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                "Raven/DocumentsByEntityName",
                                new IndexQuery { Query = "__document_id: security/* OR __document_id: user/* OR __document_id: usergroup/*" },
                                new ScriptedPatchRequest {
                                    Script = @"this.Permissions.Map(function(p) {
                                    p.Tags.Map(function(i) {
                                        if (i && i[i.length-1] != '/')
                                            i = i + '/';
                                        return i;
                                        });
                                    return p;
                                    })"
                                },
                                true);

                            session.Advanced.WaitForNonStaleIndexes();

                            return 3;
                        }
                    }
                },
                { 4, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            session.Advanced.WaitForNonStaleIndexes();

                            // Repeats the Permissions tag pass of step 3 over security, user and
                            // usergroup documents. The callback only adds a slash when one is
                            // absent, so tags that already end in a slash keep their value.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                "Raven/DocumentsByEntityName",
                                new IndexQuery { Query = "__document_id: security/* OR __document_id: user/* OR __document_id: usergroup/*" },
                                new ScriptedPatchRequest {
                                    Script = @"this.Permissions.Map(function(p) {
                                    p.Tags.Map(function(i) {
                                        if (i && i[i.length-1] != '/')
                                            i = i + '/';
                                        return i;
                                        });
                                    return p;
                                    })"
                                },
                                true);

                            session.Advanced.WaitForNonStaleIndexes();

                            return 4;
                        }
                    }
                },
                 { 5, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            // Pushes the DataItemsLookup index definition to the server; the
                            // session is only used to reach the document store.
                            session.Advanced.DocumentStore.ExecuteIndex(new DataItemsLookup());
                            return 5;
                        }
                    }
                },
                 { 6, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            session.Advanced.DocumentStore.ExecuteIndex(new DashboardLookup());
                            return 6;
                        }
                    }
                },
                 { 7, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            // Creates both indexes in one step; step 8 queries UserGroupsByHub and
                            // so depends on this one having run.
                            session.Advanced.DocumentStore.ExecuteIndex(new UserGroupsByHub());
                            session.Advanced.DocumentStore.ExecuteIndex(new SecuritySearch());

                            return 7;
                        }
                    }
                },
                 { 8, () =>
                    {
                        // Handles one index result in its own session. It loads the hub named by
                        // HubId, records the result's user group IDs as cascading child documents
                        // of that hub, and saves, so hubs saved before a later exception stay
                        // saved.
                        Action<UserGroupsByHub.Result> action = (info) =>
                        {
                            using (var session = store.OpenSession())
                            {
                                var doc = session.Load<Hub>(info.HubId);
                                session.Advanced.AddCascadingChildDocuments(doc, info.UserGroupIds);

                                session.SaveChanges();
                            }
                        };

                        using (var session = store.OpenSession())
                        {
                            session.Advanced.WaitForNonStaleIndexes();

                            // Reads the UserGroupsByHub results created in step 7 into an array
                            // before any hub is changed, so the loop below does not query while
                            // writing.
                            var infos = session.Query<UserGroupsByHub.Result, UserGroupsByHub>().TakeAll(session).ToArray();

                            foreach (var info in infos)
                                action(info);

                            session.Advanced.WaitForNonStaleIndexes();

                            return 8;
                        }
                    }
                },
                 { 9, () =>
                    {
                        // Changes no data and only returns its own version number.
                        return 9;
                    }
                },
                 { 10, () =>
                    {
                       using (var session = store.OpenSession())
                        {
                            // Pushes DataItems and DataItemsLookup; DataItemsLookup was first
                            // created in step 5 and is pushed again here.
                            session.Advanced.DocumentStore.ExecuteIndex(new DataItems());
                            session.Advanced.DocumentStore.ExecuteIndex(new DataItemsLookup());

                            return 10;
                        }
                    }
                },
                 { 11, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            // Creates the UserSearch index; step 15 pushes it again together with
                            // DashboardLookup.
                            session.Advanced.DocumentStore.ExecuteIndex(new UserSearch());

                            return 11;
                        }
                    }
                },
                 { 12, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            session.Advanced.WaitForNonStaleIndexes();

                            // Paging position into the ID-ordered dataview query, advanced by the
                            // number of IDs each page returned. For 300 views the pages hold 128,
                            // 128 and 44 IDs, and the following empty page ends the loop.
                            int offset = 0;

                            while (true)
                            {
                               // Only IDs are fetched in the outer session. Documents are loaded
                               // and changed in a separate session per page, so the outer session
                               // never tracks them.
                               var ids = session.Query<DataView>()
                                                .OrderBy(view => view.Id)
                                                .Skip(offset)
                                                .Take(128)
                                                .Select(view => view.Id)
                                                .ToArray();

                                // An empty page means every dataview has been visited.
                                if (ids.Count() == 0)
                                    break;

                                offset += ids.Count();

                                // Opens one session per page of up to 128 IDs and saves it once,
                                // after the whole page has been processed.
                                using (var parent = store.OpenSession())
                                {
                                    // Each Load below is its own request, and a page can need 128
                                    // of them, which exceeds RavenDB's default limit of 30
                                    // requests per session, so the limit is lifted for this
                                    // session.
                                    parent.Advanced.MaxNumberOfRequestsPerSession = int.MaxValue;

                                    foreach (var id in ids)
                                    {
                                        var view = parent.Load<DataView>(id);

                                        // Views whose DataType is anything other than the exact
                                        // string FileSystem get a single master entry. First
                                        // throws on a view with no DataItems, and that exception
                                        // ends the step.
                                        if (view.DataType != "FileSystem")
                                        {
                                            // The Guids map gets one key, an underscore, holding
                                            // the first data item's Guid; later steps read this
                                            // key as the view's master GUID.
                                            view.Guids = new Dictionary<string, string>
                                            {
                                                { "_", view.DataItems.First().Guid }
                                            };
                                        }
                                        else
                                        {
                                            // FileSystem views get one entry per data item, keyed
                                            // by the lower-cased DocumentName and Name joined by a
                                            // colon. DocumentName Sales with Name Q1 gives the key
                                            // sales:q1, and an item without a Guid gets a fresh
                                            // one from ToHexatridecimalString.
                                            var gkvpl = view.DataItems.Select(x => 
                                                new
                                                {
                                                    key = (x.DocumentName + ":" + x.Name).ToLower(),
                                                    guid = x.Guid == null ? Guid.NewGuid().ToHexatridecimalString() : x.Guid,
                                                });

                                            // ToDictionary throws on a repeated key, so two items
                                            // whose names lower-case to the same key end the step
                                            // with an exception.
                                            view.Guids = gkvpl.ToDictionary(x => x.key, x => x.guid);
                                        }
                                    }

                                    // Saves all views of this page in one batch.
                                    parent.SaveChanges();
                                }
                            }

                            session.Advanced.WaitForNonStaleIndexes();

                            return 12;
                        }
                    }
                },
                 { 13, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            int offset = 0;

                            while (true)
                            {
                                // The saves of the page before must be indexed, as offset counts
                                // only the dashboards that still match.
                                session.Advanced.WaitForNonStaleIndexes();

                                var baseQuery = session.Query<Dashboard>()
                                        .OrderBy(view => view.Id);

                                // Only dashboards whose Modified is null or DateTime.MinValue are
                                // paged through.
                                var q1 = from x in baseQuery
                                         where x.Modified == null
                                         || x.Modified == DateTime.MinValue
                                         select x;

                                // Pages hold 128 IDs, and offset counts the dashboards already
                                // returned that still match this filter after saving.
                                var q2 = q1.Skip(offset).Take(128);
                                var q3 = q2.Select(x => x.Id);

                                var ids = q3.ToArray();

                                if (ids.Count() == 0)
                                    break;

                                offset += ids.Count();

                                using (var parent = store.OpenSession())
                                {
                                    parent.Advanced.MaxNumberOfRequestsPerSession = int.MaxValue;

                                    foreach (var id in ids)
                                    {
                                        var d = parent.Load<Dashboard>(id);
                                        // Copies Created into Modified. After the save, the
                                        // dashboard leaves the null-or-MinValue filter unless
                                        // Created itself is null or MinValue.
                                        d.Modified = d.Created;

                                        if (d.Modified != null && d.Modified != DateTime.MinValue)
                                            offset--;
                                    }

                                    parent.SaveChanges();
                                }
                            }

                            session.Advanced.WaitForNonStaleIndexes();

                            return 13;
                        }
                    }
                },
                 { 14, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            // Creates two lookup indexes; DashboardsByGroupIdOrGuid is pushed
                            // again in step 20.
                            session.Advanced.DocumentStore.ExecuteIndex(new DashboardsByGroupIdOrGuid());
                            session.Advanced.DocumentStore.ExecuteIndex(new DashboardsGroupsByHubId());

                            return 14;
                        }
                    }
                },
                 { 15, () =>
                     {
                         using (var session = store.OpenSession())
                        {
                            // Pushes DashboardLookup and UserSearch again, after steps 6 and 11
                            // first created them.
                            session.Advanced.DocumentStore.ExecuteIndex(new DashboardLookup());
                            session.Advanced.DocumentStore.ExecuteIndex(new UserSearch());

                            return 15;
                         }
                     }
                 },
                 { 16, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Creates the AssetHierarchy index.
                             session.Advanced.DocumentStore.ExecuteIndex(new AssetHierarchy());

                             return 16;
                         }
                     }
                 },
                 { 17, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Creates the AssetsByDashboard index.
                             session.Advanced.DocumentStore.ExecuteIndex(new AssetsByDashboard());

                             return 17;
                         }
                     }
                 },
                 { 18, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             session.Advanced.WaitForNonStaleIndexes();

                             // Every data connection gets IsKpi false, Culture null and Index 0,
                             // set unconditionally, so any existing values of those fields are
                             // overwritten.
                             session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                 "Raven/DocumentsByEntityName",
                                 new IndexQuery { Query = "__document_id: dataconnection/*" },
                                 new ScriptedPatchRequest {
                                     Script = @"this.IsKpi = false;this.Culture = null;this.Index = 0;"
                                 },
                                 true);

                            // Every dataview has its KPI fields reset: IsKpi and
                            // UseKpiDefaultValue false, and no parent, type or default value.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                "Raven/DocumentsByEntityName",
                                new IndexQuery { Query = "__document_id: dataview/*" },
                                new ScriptedPatchRequest {
                                    Script = @"this.IsKpi = false;
                                       this.KpiParentId = null;
                                       this.KpiType = null;
                                       this.KpiDefaultValue = null;
                                       this.UseKpiDefaultValue = false;"
                                },
                                true);

                            // Every dashboard starts with an empty RelatedKpis array, replacing
                            // any existing list.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                "Raven/DocumentsByEntityName",
                                new IndexQuery { Query = "__document_id: dashboard/*" },
                                new ScriptedPatchRequest {
                                    Script = @"this.RelatedKpis = [];"
                                },
                                true);

                            // After the three patches, six indexes are pushed;
                            // OrderedRelatedDashboardsByKpi and DataConnectionsByKpiStatus are
                            // pushed again in steps 19 and 20.
                            session.Advanced.DocumentStore.ExecuteIndex(new DataHierarchy());
                            session.Advanced.DocumentStore.ExecuteIndex(new KpiHeirarchy());
                            session.Advanced.DocumentStore.ExecuteIndex(new DataConnectionsByKpiStatus());
                            session.Advanced.DocumentStore.ExecuteIndex(new OrderedRelatedDashboardsByKpi());
                            session.Advanced.DocumentStore.ExecuteIndex(new UpdatableDataViews());
                            session.Advanced.DocumentStore.ExecuteIndex(new DataViewsLookup());

                            return 18;
                         }
                     }
                 },
                 { 19, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Pushes OrderedRelatedDashboardsByKpi again, one step after step 18
                             // created it.
                             session.Advanced.DocumentStore.ExecuteIndex(new OrderedRelatedDashboardsByKpi());

                             return 19;
                         }
                     }
                 },
                 { 20, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Pushes two indexes again; they were created in steps 14 and 18.
                             session.Advanced.DocumentStore.ExecuteIndex(new DashboardsByGroupIdOrGuid());
                             session.Advanced.DocumentStore.ExecuteIndex(new DataConnectionsByKpiStatus());

                             return 20;
                         }
                     }
                 },
                 { 21, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Creates the DashboardPathLookup index.
                             session.Advanced.DocumentStore.ExecuteIndex(new DashboardPathLookup());

                             return 21;
                         }
                     }
                 },
                 { 22, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Changes only dataviews that have a KpiId. LoadDocument reads that
                             // KPI document's Name, which fills the view's Name when it is empty
                             // and each data item's DocumentName when that is empty; values
                             // already present are kept. A view with KpiId kpi/5 and an empty Name
                             // takes the Name of kpi/5.
                             session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                 "Raven/DocumentsByEntityName",
                                 new IndexQuery { Query = "__document_id: dataview/*" },
                                 new ScriptedPatchRequest {
                                     Script = @"if (this.KpiId){
                                        var name = LoadDocument(this.KpiId).Name;
                                        if (!this.Name){
                                            this.Name = name;
                                        };
                                        this.DataItems.Map(function(di){
                                           if (!di.DocumentName){
                                              di.DocumentName = name;
                                           };
                                           return di;
                                        });
                                    };"
                                },
                                 true);

                             return 22;
                         }
                     }
                 },
                 { 23, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Loads activity documents from position 0 with page size
                             // Int32.MaxValue, then deletes each one by ID through the database
                             // commands, repeating until none remain. The loaded entities are
                             // never saved; the session holds them only to supply their IDs.
                             session.Advanced.MaxNumberOfRequestsPerSession = int.MaxValue;
                             Activity[] activities;
                             while ((activities = session.Advanced.LoadStartingWith<Activity>("activity/", null, 0, Int32.MaxValue)).Length > 0)
                                 activities.ToList().ForEach(x => session.Advanced.DocumentStore.DatabaseCommands.Delete(x.Id, null));

                             return 23;
                         }
                     }
                 },
                 { 24, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Derives EntityType from the EntityId prefix: kpi/3 gives kpi, hub/1
                             // gives hub, and anything else gives dashboard.
                             session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                 "Raven/DocumentsByEntityName",
                                 new IndexQuery { Query = "__document_id: activity/*" },
                                 new ScriptedPatchRequest {
                                     Script = @"this.EntityType = this.EntityId.indexOf('kpi/') == 0 ? 'kpi' : this.EntityId.indexOf('hub/') == 0 ? 'hub' : 'dashboard';"
                                 },
                                 true);

                             // Appends four permissions to each hub's authorization metadata:
                             // ManageActivity and ReadActivity with no user or role, and the same
                             // two for the hub's Member security group. Each of the last two
                             // carries a Note made of the hub ID, a slash and the group ID.
                             // Nothing checks for existing entries, so a second run appends them
                             // again.
                             session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                 "Raven/DocumentsByEntityName",
                                 new IndexQuery { Query = "__document_id: hub/*" },
                                 new ScriptedPatchRequest {
                                     Script = @"this['@metadata']['Raven-Document-Authorization']['Permissions'].push({ 'Operation': 'ManageActivity', 'User': null, 'Role': null, 'Allow': true, 'Priority': 0, 'Note': null });
                                       this['@metadata']['Raven-Document-Authorization']['Permissions'].push({ 'Operation': 'ReadActivity', 'User': null, 'Role': null, 'Allow': true, 'Priority': 0, 'Note': null });
                                       this['@metadata']['Raven-Document-Authorization']['Permissions'].push({ 'Operation': 'ManageActivity', 'User': null, 'Role': this.SecurityGroups.Member, 'Allow': true, 'Priority': 0, 'Note': __document_id + '/' + this.SecurityGroups.Member });
                                       this['@metadata']['Raven-Document-Authorization']['Permissions'].push({ 'Operation': 'ReadActivity', 'User': null, 'Role': this.SecurityGroups.Member, 'Allow': true, 'Priority': 0, 'Note': __document_id + '/' + this.SecurityGroups.Member });"
                                 },
                                 true);

                             // A fresh name per run, so it cannot match an existing index
                             // definition.
                             var tempindex = "temp-" + Guid.NewGuid().ToHexatridecimalString();

                             // Maps the SecurityGroups collection by OwningId and Name, so that
                             // the patch below can select on both fields.
                             session.Advanced.DocumentStore.DatabaseCommands.PutIndex(tempindex, new Raven.Abstractions.Indexing.IndexDefinition()
                             {
                                 Map = @"from doc in docs.SecurityGroups select new { OwningId = doc.OwningId, Name = doc.Name }"
                             });

                             // Called on the new index before the patch. That patch is the one
                             // bulk update in this step whose last argument is false, so it does
                             // not accept a stale index.
                             session.Advanced.WaitForNonStaleIndex(tempindex);

                             // Selects each hub's Owner security group and appends ManageActivity
                             // and ReadActivity permissions at priority 50, each tagged with the
                             // owning hub's ID plus a slash. For OwningId hub/1 the tag is hub/1/.
                             session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                 tempindex,
                                 new IndexQuery { Query = "Name: Owner AND OwningId: hub/*" },
                                 new ScriptedPatchRequest {
                                     Script = @"this.Permissions.push({ 'Operation': 'ManageActivity', 'Tags': [ this.OwningId + '/'], 'Allow': true, 'Priority': 50, 'Note': null });
                                       this.Permissions.push({ 'Operation': 'ReadActivity', 'Tags': [ this.OwningId + '/'], 'Allow': true, 'Priority': 50, 'Note': null });"
                                 },
                                 false);
                         }

                         return 24;
                     }
                 },
                 { 25, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                             // Adds TileColor and TitleColor as nulls to every dashboard,
                             // replacing any values already present.
                             session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                                   "Raven/DocumentsByEntityName",
                                   new IndexQuery { Query = "__document_id: dashboard/*" },
                                   new ScriptedPatchRequest {
                                       Script = @"this.TileColor = null; this.TitleColor = null;"
                                   },
                                   true);
                         }

                         return 25;
                     }
                 },
                 { 26, () =>
                     {
                         using (var session = store.OpenSession())
                         {
                            // Removes Version from the instance document, whose ID comes from
                            // SettingsUtil.INSTANCE_ID. The true argument asks the server to skip
                            // a missing document instead of failing.
                            session.Advanced.DocumentStore.DatabaseCommands.Patch(SettingsUtil.INSTANCE_ID, new ScriptedPatchRequest
                            {
                                Script = "delete this.Version;",
                            }, true);
                         }

                         return 26;
                     }
                 },
                { 27, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            int offset = 0;

                            while (true)
                            {
                                // Pages through all dashboards 25 IDs at a time, ordered by Id,
                                // with offset counting the IDs already returned.
                                var ids = session.Query<Dashboard>()
                                    .OrderBy(view => view.Id)
                                    .Skip(offset)
                                    .Take(25)
                                    .Select(x => x.Id)
                                    .ToArray();

                                if (ids.Count() == 0)
                                    break;

                                offset += ids.Count();

                                using (var parent = store.OpenSession())
                                {
                                    // Lifts the per-session request limit of the page session.
                                    parent.Advanced.MaxNumberOfRequestsPerSession = int.MaxValue;

                                    JsonDocument doc;
                                    RavenJObject dashboard;
                                    RavenJToken definitiontoken;
                                    string deserializedDefinition;

                                    foreach (var id in ids)
                                    {
                                        // Reads the raw JSON document through the database
                                        // commands instead of the session, so Definition is seen
                                        // as stored JSON and not through the Dashboard class.
                                        doc = store.DatabaseCommands.Get(id);

                                        dashboard = doc.DataAsJson;
                                        definitiontoken = dashboard.SelectToken("Definition");
                                        deserializedDefinition = null;

                                        // Deserializes the Definition token with Json.NET into an
                                        // XElement and keeps its XML text. Any exception,
                                        // including one caused by a missing Definition, leaves the
                                        // value null.
                                        try {
                                            var reader = new RavenJTokenReader(definitiontoken);
                                            deserializedDefinition = Raven.Imports.Newtonsoft.Json.JsonSerializer.Create(new Raven.Imports.Newtonsoft.Json.JsonSerializerSettings()).Deserialize(reader, typeof(System.Xml.Linq.XElement)).ToString();
                                        }
                                        catch  { }

                                        // Writes the XML text, or null when conversion failed,
                                        // into DefinitionString through a server-side patch; the
                                        // value is passed to the script as the variable
                                        // xmlDefinition. Definition itself stays in place until
                                        // step 44 deletes it.
                                        store.DatabaseCommands.Patch(id, new ScriptedPatchRequest()
                                        {
                                            Script = @"this.DefinitionString = xmlDefinition;",
                                            Values = { { "xmlDefinition", deserializedDefinition } }
                                        }, true);
                                    }

                                    parent.SaveChanges();
                                }
                            }
                        }

                        return 27;
                    }
                },
                { 28, () =>
                    {
                        using (var session = store.OpenSession())
                        {
                            // WaitForNonStaleIndex is called on the entity-name index before the series
                            // of AuthorizationPath patches, which all select through it.
                            session.Advanced.WaitForNonStaleIndex("Raven/DocumentsByEntityName");

                            var instanceid = SettingsUtil.INSTANCE_ID;

                            // The instance document is the root of the path tree, with
                            // AuthorizationPath / and no tag.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: " + instanceid },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/'; this.AuthorizationTag = null;" }, true);

                            // Hubs sit directly under the root: hub/1 gets the path /hub/1 and its
                            // Name as tag.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: hub/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + __document_id; this.AuthorizationTag = this.Name;" }, true);

                            // Dashboard groups nest under their hub: HubId hub/1 and ID
                            // dashboardgroup/4 give /hub/1/dashboardgroup/4.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dashboardgroup/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + this.HubId + '/' + __document_id; this.AuthorizationTag = null;" }, true);

                            // Dashboard paths end in the dashboard's Guid, not its ID. HubId
                            // hub/1, DashboardGroupId dashboardgroup/4 and Guid abc give
                            // /hub/1/dashboardgroup/4/abc, and the Guid is also the tag.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dashboard/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + this.HubId + '/' + this.DashboardGroupId +'/' + this.Guid; this.AuthorizationTag = this.Guid;" }, true);

                            // User groups nest under their OwningId, which is also their tag:
                            // OwningId hub/1 and ID usergroup/9 give /hub/1/usergroup/9.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: usergroup/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + this.OwningId + '/' + __document_id; this.AuthorizationTag = this.OwningId;" }, true);

                            // Users sit directly under the root. The tag joins Username, Email and
                            // Name with colons, using an empty string for an absent Email or Name,
                            // so a user with only the Username u1 gets u1::.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: user/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + __document_id; this.AuthorizationTag = this.Username + ':' + (this.Email ? this.Email : '') + ':' + (this.Name ? this.Name : '');" }, true);

                            // Data connections nest under their hub. The tag is the ContainerId
                            // (or an empty string), a colon, and kpi when IsKpi is set, so a
                            // non-KPI connection with no container gets a single colon.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dataconnection/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + this.HubId + '/' + __document_id; this.AuthorizationTag = (this.ContainerId ? this.ContainerId : '') + ':' + (this.IsKpi ? 'kpi' : '');" }, true);

                            // Dataviews nest under their data connection. HubId hub/1,
                            // DataConnectionId dataconnection/2 and ID dataview/7 give
                            // /hub/1/dataconnection/2/dataview/7, and the tag is the KpiId.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dataview/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/' + this.HubId + '/' + this.DataConnectionId + '/' + __document_id; this.AuthorizationTag = this.KpiId;" }, true);

                            // Data containers nest under their hub and are tagged with their
                            // ParentId, or an empty string when it is absent.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: datacontainer/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/'  + this.HubId + '/' + __document_id; this.AuthorizationTag = (this.ParentId ? this.ParentId : '');" }, true);

                            // KPIs nest under their hub and then their GroupId. The tag is
                            // ParentId and GroupId joined by a colon, each empty when absent.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: kpi/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/'  + this.HubId + '/' + this.GroupId + '/' + __document_id; this.AuthorizationTag = (this.ParentId ? this.ParentId : '') + ':' + (this.GroupId ? this.GroupId : '');" }, true);

                            // Assets nest under their hub. The tag joins HubId, AssetType and
                            // ContainerId (or an empty string) with colons; step 37 later rewrites
                            // the asset path with the same formula.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: asset/*" },
                                               new ScriptedPatchRequest { Script = "this.AuthorizationPath = '/'  + this.HubId + '/' + __document_id; this.AuthorizationTag = this.HubId + ':' + this.AssetType + ':' + (this.ContainerId ? this.ContainerId : '');" }, true);

                            // Activities are handled after the entity paths above, because each
                            // activity copies the AuthorizationPath of the document it refers to.
                            int offset = 0;

                            while (true)
                            {
                                // The deletions of the page before must be indexed, as offset
                                // counts only the activities that remain.
                                session.Advanced.WaitForNonStaleIndexes();

                                var ids = session.Query<Activity>()
                                   .OrderBy(view => view.Id)
                                   .Skip(offset)
                                   .Take(25)
                                   .Select(x => x.Id)
                                   .ToArray();

                                if (ids.Count() == 0)
                                    break;

                                offset += ids.Count();

                                foreach (var id in ids)
                                {
                                    // Each activity gets its own session, so the update or
                                    // deletion of one activity is saved independently of the rest.
                                    using (var parent = store.OpenSession())
                                    {
                                        var activity = parent.Load<Activity>(id);

                                        // Activities of type delete are re-pointed at their hub:
                                        // EntityId becomes HubId and the hub's path is copied. If
                                        // the hub cannot be loaded, reading its path throws and
                                        // the catch deletes the activity instead.
                                        if (activity.Type == "delete")
                                        {
                                            try
                                            {
                                                activity.EntityId = activity.HubId;
                                                activity.EntityAuthorizationPath = parent.Load<Hub>(activity.EntityId).AuthorizationPath;
                                                activity.UpdateAuthorizationPath();
                                            }
                                            catch
                                            {
                                                parent.Delete(activity);
                                                offset--;
                                            }
                                        }
                                        else if (activity.EntityId.StartsWith("kpi/"))
                                        {
                                            // For KPI activities, an absent KPI makes the path
                                            // read throw, and the catch deletes the activity.
                                            try
                                            {
                                                activity.EntityType = "kpi";
                                                activity.EntityAuthorizationPath = parent.Load<Kpi>(activity.EntityId).AuthorizationPath;
                                                activity.UpdateAuthorizationPath();
                                            }
                                            catch
                                            {
                                                parent.Delete(activity);
                                                offset--;
                                            }
                                        }
                                        else if (activity.EntityId.StartsWith("hub/"))
                                        {
                                            // Hub activities have no try block, so an exception
                                            // from loading the hub here propagates out of the
                                            // step.
                                            activity.EntityType = "hub";
                                            activity.EntityAuthorizationPath = parent.Load<Hub>(activity.EntityId).AuthorizationPath;
                                            activity.UpdateAuthorizationPath();
                                        }
                                        else
                                        {
                                            // All remaining activities are treated as dashboard
                                            // activities. Their EntityId holds the dashboard's
                                            // Guid, so the dashboard is found through the Guid
                                            // unique constraint.
                                            activity.EntityType = "dashboard";
                                            var dboard = parent.LoadByUniqueConstraint<Dashboard>(x => x.Guid, activity.EntityId);

                                            if (dboard != null)
                                            {
                                                activity.EntityAuthorizationPath = dboard.AuthorizationPath;
                                                activity.UpdateAuthorizationPath();
                                            }
                                            else
                                            {
                                                // A dashboard activity whose Guid matches no
                                                // dashboard is deleted.
                                                parent.Delete(activity);
                                                offset--;
                                            }
                                        }

                                        // Saves either the updated paths or the deletion for this
                                        // single activity.
                                        parent.SaveChanges();
                                    }
                                }
                            }
                        }

                        return 28;
                    }
                },
                { 29, () =>
                    {
                        var acllists = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed =
                                        [
                                            { 'Operator': 'user/1', 'Path': '/', 'Operation': 'ManageInstance', 'GrantedBy': 'system' },

                                            { 'Operator': 'user/1', 'Path': '/user/*', 'Operation': 'AccessUser', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/user/*', 'Operation': 'ManageUser', 'GrantedBy': 'system' },

                                            { 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'ManageHub', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'AccessHub', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'PublishHub', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'ReadActivity', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*', 'Operation': 'ManageActivity', 'GrantedBy': 'system' },

                                            { 'Operator': 'user/1', 'Path': '/hub/*/usergroup/*', 'Operation': 'ManageUserGroup', 'GrantedBy': 'system' },

                                            { 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*', 'Operation': 'AccessDashboardGroup', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*', 'Operation': 'ManageDashboardGroup', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*/*', 'Operation': 'AccessDashboard', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dashboardgroup/*/*', 'Operation': 'ManageDashboard', 'GrantedBy': 'system' },

                                            { 'Operator': 'user/1', 'Path': '/hub/*/datacontainer/*', 'Operation': 'AccessDataContainer', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/datacontainer/*', 'Operation': 'ManageDataContainer', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*', 'Operation': 'AccessDataConnection', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*', 'Operation': 'ManageDataConnection', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/dataview/*', 'Operation': 'AccessDataView', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/dataview/*', 'Operation': 'ManageDataView', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/kpi/*', 'Operation': 'AccessKpi', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/dataconnection/*/kpi/*', 'Operation': 'ManageKpi', 'GrantedBy': 'system' },

                                            { 'Operator': 'user/1', 'Path': '/hub/*/asset/*', 'Operation': 'AccessAsset', 'GrantedBy': 'system' },
                                            { 'Operator': 'user/1', 'Path': '/hub/*/asset/*', 'Operation': 'ManageAsset', 'GrantedBy': 'system' }
                                        ]"
                        };

                        // Per-hub grants. The Owner security group gets every hub-scoped operation
                        // under /hub/ID, the Publisher group only PublishHub, and the Member group
                        // AccessHub and AccessAsset. Each Operator is the group ID read from
                        // SecurityGroups, so a hub without one of these groups gets null Operators
                        // for that group's entries.
                        var hubacls = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed =
                                    [
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'ManageHub', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'AccessHub', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'PublishHub', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'ReadActivity', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id, 'Operation': 'ManageActivity', 'GrantedBy': 'system' },

                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/usergroup/*', 'Operation': 'ManageUserGroup', 'GrantedBy': 'system' },

                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*', 'Operation': 'AccessDashboardGroup', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*', 'Operation': 'ManageDashboardGroup', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*/*', 'Operation': 'AccessDashboard', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dashboardgroup/*/*', 'Operation': 'ManageDashboard', 'GrantedBy': 'system' },

                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/datacontainer/*', 'Operation': 'AccessDataContainer', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/datacontainer/*', 'Operation': 'ManageDataContainer', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*', 'Operation': 'AccessDataConnection', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*', 'Operation': 'ManageDataConnection', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/dataview/*', 'Operation': 'AccessDataView', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/dataview/*', 'Operation': 'ManageDataView', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/kpi/*', 'Operation': 'AccessKpi', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/dataconnection/*/kpi/*', 'Operation': 'ManageKpi', 'GrantedBy': 'system' },

                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/asset/*', 'Operation': 'AccessAsset', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + __document_id + '/asset/*', 'Operation': 'ManageAsset', 'GrantedBy': 'system' },

                                        { 'Operator': this.SecurityGroups.Publisher, 'Path': '/' + __document_id, 'Operation': 'PublishHub', 'GrantedBy': 'system' },

                                        { 'Operator': this.SecurityGroups.Member, 'Path': '/' + __document_id, 'Operation': 'AccessHub', 'GrantedBy': 'system' },
                                        { 'Operator': this.SecurityGroups.Member, 'Path': '/' + __document_id + '/asset/*', 'Operation': 'AccessAsset', 'GrantedBy': 'system' }
                                    ];"
                        };

                        // Each user may manage and access its own user path and access the
                        // instance root, with the user's own ID as operator.
                        var useracls = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed =
                                    [
                                        { 'Operator': __document_id, 'Path': '/' + __document_id, 'Operation': 'ManageUser', 'GrantedBy': 'system' },
                                        { 'Operator': __document_id, 'Path': '/' + __document_id, 'Operation': 'AccessUser', 'GrantedBy': 'system' },
                                        { 'Operator': __document_id, 'Path': '/', 'Operation': 'AccessInstance', 'GrantedBy': 'system' }
                                    ];"
                        };

                        // User groups get an empty grant list.
                        var emptyacllists = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed = [];"
                        };

                        // Dashboard groups also start empty here; step 30 adds explicit grants to
                        // them.
                        var dashboardgroupacllists = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed = [];"
                        };

                        // Dashboards get a single grant: the dashboard's Owner security group may
                        // manage its path, built from HubId, DashboardGroupId and Guid the same
                        // way as step 28's AuthorizationPath.
                        var dashboardacllists = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed =
                                    [
                                        { 'Operator': this.SecurityGroups.Owner, 'Path': '/' + this.HubId + '/' + this.DashboardGroupId + '/' + this.Guid, 'Operation': 'ManageDashboard', 'GrantedBy': 'system' }
                                    ];"
                        };

                        // This request object is shared by the data container, data connection and
                        // dataview updates below.
                        var emptyacllists2 = new ScriptedPatchRequest
                        {
                            Script = @"this.AuthorizationsAllowed = [];"
                        };

                        // Each assignment replaces AuthorizationsAllowed wholesale, so grants
                        // already present on these documents are dropped; step 30 then appends
                        // explicit grants on top.
                        using (var session = store.OpenSession()) {

                            var instanceid = SettingsUtil.INSTANCE_ID;

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: " + instanceid },
                                               acllists, true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: hub/*" },
                                               hubacls, true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: user/*" },
                                               useracls, true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: usergroup/*" },
                                               emptyacllists, true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dashboardgroup/*" },
                                               dashboardgroupacllists, true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dashboard/*" },
                                               dashboardacllists, true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: datacontainer/*" },
                                               emptyacllists2, true);
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dataconnection/*" },
                                               emptyacllists2, true);
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dataview/*" },
                                               emptyacllists2, true);
                        }

                        return 29;
                    }
                },
                { 30, () =>
                    {
                        using (var session = store.OpenSession()) {

                            // Step 30 reads AuthorizationPath and the old metadata permissions,
                            // and appends to the lists that step 29 created; a document without a
                            // list gets an empty one first.
                            session.Advanced.WaitForNonStaleIndex("Raven/DocumentsByEntityName");

                            // For hubs, old ReadActivity and ManageActivity permissions that carry
                            // a Note, such as the per-Member ones from step 24, become explicit
                            // grants on the hub's AuthorizationPath. The operator is the
                            // permission's User, or its Role when User is empty. Permissions
                            // without a Note are left out because the filter callback returns
                            // nothing for them.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: hub/*" },
                                               new ScriptedPatchRequest { Script = @"
                                        var hubid = this.HubId;
                                        var path = this.AuthorizationPath;
                                        if (!this.AuthorizationsAllowed) { this.AuthorizationsAllowed = []; };
                                        var allowed = this.AuthorizationsAllowed;
                                        var readauths = _.filter(this['@metadata']['Raven-Document-Authorization']['Permissions'], function(perm){
                                            if (perm.Note && perm.Operation == 'ReadActivity'){
                                                return true;
                                            };
                                        });
                                        var manageauths = _.filter(this['@metadata']['Raven-Document-Authorization']['Permissions'], function(perm){
                                            if (perm.Note && perm.Operation == 'ManageActivity'){
                                                return true;
                                            };
                                        });

                                        if (readauths.length > 0){
                                            var newauths = _.map(readauths, function(item){
                                                return [
                                                   { 'Operator': item.User || item.Role, 'Path': path, 'Operation': 'ReadActivity', 'GrantedBy': 'explicit' }
                                                ];
                                            });

                                            _.forEach(_.flatten(newauths, true), function(n){ allowed.push(n); });
                                        };

                                        if (manageauths.length > 0){
                                            var newauths = _.map(manageauths, function(item){
                                                return [
                                                   { 'Operator': item.User || item.Role, 'Path': path, 'Operation': 'ManageActivity', 'GrantedBy': 'explicit' }
                                                ];
                                            });

                                            _.forEach(_.flatten(newauths, true), function(n){ allowed.push(n); });
                                        };"},
                                               true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dashboardgroup/*" },
                                               new ScriptedPatchRequest
                                               {
                                                   Script = @"var hubid = this.HubId;
                                        var path = this.AuthorizationPath;
                                        if (!this.AuthorizationsAllowed) { this.AuthorizationsAllowed = []; };
                                        var allowed = this.AuthorizationsAllowed;
                                        var auths = _.filter(this['@metadata']['Raven-Document-Authorization']['Permissions'], function(perm){
                                            if (perm.Note && perm.Operation == 'AccessDashboardGroup'){
                                                return true;
                                            };
                                        });

                                        if (auths.length > 0){
                                            var newauths = _.map(auths, function(item){
                                                return [
                                                   { 'Operator': item.User || item.Role, 'Path': path, 'Operation': 'AccessDashboardGroup', 'GrantedBy': 'explicit' },
                                                   { 'Operator': item.User || item.Role, 'Path': path + '/*', 'Operation': 'AccessDashboard', 'GrantedBy': 'explicit' }
                                                ];
                                            });

                                            _.forEach(_.flatten(newauths, true), function(n){ allowed.push(n); });
                                        };"
                                               },
                                               true);

                            // Each noted AccessDashboard permission becomes one explicit grant on
                            // the dashboard's own path.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dashboard/*" },
                                               new ScriptedPatchRequest
                                               {
                                                   Script = @"var hubid = this.HubId;
                                        var path = this.AuthorizationPath;
                                        if (!this.AuthorizationsAllowed) { this.AuthorizationsAllowed = []; };
                                        var allowed = this.AuthorizationsAllowed;
                                        var auths = _.filter(this['@metadata']['Raven-Document-Authorization']['Permissions'], function(perm){
                                            if (perm.Note && perm.Operation == 'AccessDashboard'){
                                                return true;
                                            };
                                        });

                                        if (auths.length > 0){
                                            var newauths = _.map(auths, function(item){
                                                return [
                                                   { 'Operator': item.User || item.Role, 'Path': path, 'Operation': 'AccessDashboard', 'GrantedBy': 'explicit' }
                                                ];
                                            });

                                            _.forEach(_.flatten(newauths, true), function(n){ allowed.push(n); });
                                        };"
                                               },
                                               true);

                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                               new IndexQuery { Query = "__document_id: dataconnection/*" },
                                               new ScriptedPatchRequest
                                               {
                                                   Script = @"var hubid = this.HubId;
                                        var path = this.AuthorizationPath;
                                        if (!this.AuthorizationsAllowed) { this.AuthorizationsAllowed = []; };
                                        var allowed = this.AuthorizationsAllowed;
                                        var auths = _.filter(this['@metadata']['Raven-Document-Authorization']['Permissions'], function(perm){
                                            if (perm.Note && perm.Operation == 'AccessDataConnection'){
                                                return true;
                                            };
                                        });

                                        if (auths.length > 0){
                                            var newauths = _.map(auths, function(item){
                                                return [
                                                   { 'Operator': item.User || item.Role, 'Path': path, 'Operation': 'AccessDataConnection', 'GrantedBy': 'explicit' },
                                                   { 'Operator': item.User || item.Role, 'Path': path + '/dataview/*', 'Operation': 'AccessDataView', 'GrantedBy': 'explicit' },
                                                   { 'Operator': item.User || item.Role, 'Path': path + '/kpi/*', 'Operation': 'AccessKpi', 'GrantedBy': 'explicit' }
                                                ];
                                            });

                                            _.forEach(_.flatten(newauths, true), function(n){ allowed.push(n); });
                                        };"
                                               },
                                               true);
                        }

                        return 30;
                    }
                },
                { 31, () =>
                    {
                        // Deletes the ItemCounts index. Any exception, such as one raised when the
                        // index does not exist, is swallowed, so the step still returns 31.
                        try
                        {
                            using (var session = store.OpenSession())
                            {
                                session.Advanced.DocumentStore.DatabaseCommands.DeleteIndex("ItemCounts");
                            }
                        }
                        catch { }

                        return 31;
                    }
                },
                { 32, () =>
                    {
                        // IDs are collected in one session, and each activity is then handled in a
                        // fresh session, keeping every session short.
                        var activityids = default(string[]);

                        using (var session = store.OpenSession())
                        {
                            session.Advanced.WaitForNonStaleIndex("Raven/DocumentsByEntityName");

                            // Only the IDs are kept from this query; each activity is reloaded on
                            // its own below.
                            activityids = session.Query<Activity>().TakeAll(session).Select(x => x.Id).ToArray();
                        }

                        foreach (var activityid in activityids)
                        {
                            using (var session = store.OpenSession())
                            {
                                var activity = session.Load<Activity>(activityid);

                                // Only activities without EntityType, EntityAuthorizationPath or
                                // AuthorizationPath, or whose AuthorizationPath starts with
                                // /activity, are touched; all others are never saved.
                                if (activity.EntityType == null || activity.EntityAuthorizationPath == null || activity.AuthorizationPath == null || activity.AuthorizationPath.StartsWith("/activity"))
                                {
                                    // EntityType follows the same prefix rule as step 24: kpi/,
                                    // then hub/, else dashboard.
                                    if (activity.EntityType == null)
                                    {
                                        if (activity.EntityId.StartsWith("kpi/"))
                                            activity.EntityType = "kpi";
                                        else if (activity.EntityId.StartsWith("hub/"))
                                            activity.EntityType = "hub";
                                        else
                                            activity.EntityType = "dashboard";
                                    }

                                    // The entity path comes from the KPI, the hub, or the
                                    // dashboard found by Guid unique constraint. An entity that
                                    // cannot be found leaves the path null instead of throwing.
                                    if (activity.EntityAuthorizationPath == null)
                                    {
                                        if (activity.EntityId.StartsWith("kpi/"))
                                        {
                                            var kpi = session.Load<Kpi>(activity.EntityId);

                                            if (kpi != null)
                                                activity.EntityAuthorizationPath = kpi.AuthorizationPath;
                                        }
                                        else if (activity.EntityId.StartsWith("hub/"))
                                        {
                                            var hub = session.Load<Hub>(activity.EntityId);

                                            if (hub != null)
                                                activity.EntityAuthorizationPath = hub.AuthorizationPath;
                                        }
                                        else
                                        {
                                            var dboard = session.LoadByUniqueConstraint<Dashboard>(x => x.Guid, activity.EntityId);

                                            if (dboard != null)
                                                activity.EntityAuthorizationPath = dboard.AuthorizationPath;
                                        }
                                    }

                                    // Delete activities whose entity could not be resolved fall
                                    // back to their hub's path, unless the entity already was a
                                    // hub.
                                    if (activity.EntityAuthorizationPath == null && activity.EntityType != "hub" && activity.Type == "delete")
                                    {
                                        var hub = session.Load<Hub>(activity.HubId);

                                        if (hub != null)
                                            activity.EntityAuthorizationPath = hub.AuthorizationPath;
                                    }

                                    // An activity still without an entity path is deleted.
                                    // Otherwise UpdateAuthorizationPath is called once the entity
                                    // path is set.
                                    if (activity.EntityAuthorizationPath == null)
                                        session.Delete(activity);
                                    else
                                        activity.UpdateAuthorizationPath();

                                    // Saves only activities that entered this branch.
                                    session.SaveChanges();
                                }
                            }
                        }
                    
                        return 32;
                    }
                },
                { 33, () =>
                    {
                        // Changes no data; steps 33 and 34 only return their numbers.
                        return 33;
                    }
                },
                { 34, () =>
                    {
                        return 34;
                    }
                },
                { 35, () =>
                    {
                        using (var session = store.OpenSession()) {

                            // Sets every hub's AuthorizationTag back to its Name, the same value
                            // step 28 wrote.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                              new IndexQuery { Query = "__document_id: hub/*" },
                                              new ScriptedPatchRequest { Script = @"this.AuthorizationTag = this.Name;" },
                                              true);
                        }

                        return 35;
                    }
                },
                { 36, () =>
                    {
                        // Changes no data and only returns 36.
                        return 36;
                    }
                },
                { 37, () =>
                    {
                        using (var session = store.OpenSession()) {

                            // Rewrites the asset AuthorizationPath as a slash, HubId, a slash and
                            // the asset ID, for example /hub/1/asset/5; the tag from step 28 is
                            // kept.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                              new IndexQuery { Query = "__document_id: asset/*" },
                                              new ScriptedPatchRequest { Script = @"this.AuthorizationPath = '/'  + this.HubId + '/' + __document_id;" },
                                              true);
                        }

                        return 37;
                    }
                },
                { 38, () =>
                    {
                        using (var session = store.OpenSession()) {

                            // Adds Hidden false to every dashboard, overwriting any existing
                            // value.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                              new IndexQuery { Query = "__document_id: dashboard/*" },
                                              new ScriptedPatchRequest { Script = @"this.Hidden = false;" },
                                              true);
                        }

                        return 38;
                    }
                },
                { 39, () =>
                    {
                        return 39;
                    }
                },
                { 40, () =>
                    {
                        return 40;
                    }
                },
                { 41, () =>
                    {
                        using (var session = store.OpenSession()) {

                            // Sets IsComplete true on every data item of every dataview. _.map is
                            // used only for its callback, which changes each item in place; its
                            // result is discarded.
                            session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex("Raven/DocumentsByEntityName",
                                                new IndexQuery { Query = "__document_id: dataview/*" },
                                                new ScriptedPatchRequest
                                                {
                                                    Script = @"_.map(this.DataItems, function(item) { item.IsComplete = true; });"
                                                },
                                                true);
                        }

                        return 41;
                    }
                },
                { 42, () =>
                    {
                        return 42;
                    }
                },
                { 43, () => {
                    // move dashboard datasource data to attachments

                    Dashboard dashboard = null;
                    // gcCounter serves two purposes: it is the position of the next dashboard
                    // within the dashboard/ prefix, and it counts the documents visited so that
                    // ForceServerGC can run before every 50th one.
                    int gcCounter = 0;

                    do
                    {
                        // With gcCounter starting at 0, the call happens when gcCounter is 49, 99,
                        // 149 and so on.
                        if ((gcCounter + 1) % 50 == 0)
                            RavenDbUtil.ForceServerGC(store);

                        using (var session = store.OpenSession()) {

                            // Loads exactly one document, at position gcCounter. SingleOrDefault
                            // yields null past the last dashboard, which ends the loop; since this
                            // step deletes no dashboards, positions stay stable from one session
                            // to the next.
                            dashboard = session.Advanced.LoadStartingWith<Dashboard>("dashboard/", start: gcCounter, pageSize: 1).SingleOrDefault();

                            if (dashboard != null)
                            {
                                _logger.Info("Persisting data for {0}...", dashboard.Id);

                                var datasourceids = new List<string>();

                                foreach (var dataitem in dashboard.Data)
                                {
                                    // The attachment key is data:dashboard:, the dashboard Guid, a
                                    // colon and the data item Guid. Steps 45 and 46 rebuild keys
                                    // in the same format, so the format must stay consistent with
                                    // them.
                                    var sourceid = "data:dashboard:" + dashboard.Guid + ":" + dataitem.Guid;
                                    datasourceids.Add(sourceid);

                                    // StreamWriter writes dataitem.Data with its default UTF-8
                                    // encoding; a null Data writes nothing and gives an empty
                                    // attachment.
                                    using (var stream = new MemoryStream())
                                    {
                                        using (var writer = new StreamWriter(stream))
                                        {
                                            writer.Write(dataitem.Data);
                                            writer.Flush();

                                            // Rewinds after flushing so that PutAttachment reads
                                            // from the start. The upload happens inside the
                                            // writer's using block because disposing the writer
                                            // also closes the MemoryStream.
                                            stream.Position = 0;
                                            session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(sourceid, null, stream, new RavenJObject() { });
                                        }
                                    }

                                    // Clearing Data removes the payload from the document when the
                                    // session saves.
                                    dataitem.Data = null;
                                }

                                // Records the new attachment keys as cascading child attachments
                                // in the dashboard's metadata before the save.
                                session.Advanced.AddCascadingChildAttachments(dashboard, datasourceids);

                                session.SaveChanges();
                            }
                        }

                        // Advances to the next position whether or not a dashboard was found; the
                        // do-while condition stops after the first empty position.
                        gcCounter++;

                    } while (dashboard != null);

                    DataView dataview = null;
                    // The dataview pass reuses the same position-and-counter scheme, restarted at
                    // 0.
                    gcCounter = 0;

                    do
                    {
                        if ((gcCounter + 1) % 50 == 0)
                            RavenDbUtil.ForceServerGC(store);

                        using (var session = store.OpenSession()) {

                            dataview = session.Advanced.LoadStartingWith<DataView>("dataview/", start: gcCounter, pageSize: 1).SingleOrDefault();

                            if (dataview != null)
                            {
                                _logger.Info("Persisting data for {0}...", dataview.Id);

                                var datasourceids = new List<string>();

                                foreach (var dataitem in dataview.DataItems)
                                {
                                    // Dataview keys end with the item's UserId, or an empty
                                    // string, after a final colon. View dataview/7 with item g1
                                    // and no user gives data:dataview:dataview/7:g1:, and step 45
                                    // finds these keys by the prefix data:dataview:, the view ID
                                    // and a colon.
                                    var sourceid = "data:dataview:" + dataview.Id + ":" + dataitem.Guid + ":" + (dataitem.UserId ?? "");
                                    datasourceids.Add(sourceid);

                                    using (var stream = new MemoryStream())
                                    {
                                        using (var writer = new StreamWriter(stream))
                                        {
                                            writer.Write(dataitem.Data);
                                            writer.Flush();

                                            stream.Position = 0;
                                            session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(sourceid, null, stream, new RavenJObject() { });
                                        }
                                    }

                                    dataitem.Data = null;
                                }

                                session.Advanced.AddCascadingChildAttachments(dataview, datasourceids);

                                session.SaveChanges();
                            }
                        }

                        gcCounter++;

                    } while (dataview != null);

                    // One more ForceServerGC call after both passes.
                    RavenDbUtil.ForceServerGC(store);

                    return 43;
                    }
                },
                { 44, () => {
                    // save definition version in root for dashboards in existing databases

                    var commands = store.DatabaseCommands;
                    // dashboards holds one page of raw documents, and offset counts the documents
                    // already returned.
                    JsonDocument[] dashboards;
                    int offset = 0;

                    while (true)
                    {
                        // Raw StartsWith by ID prefix with page size int.MaxValue. The loop keeps
                        // requesting at the growing offset until an empty page comes back, so it
                        // works however many documents the server returns per call.
                        dashboards = commands.StartsWith("dashboard/", null, offset, int.MaxValue);

                        if (dashboards.Length == 0)
                            break;

                        offset += dashboards.Length;

                        foreach (var document in dashboards)
                        {
                            var obj = document.DataAsJson;
                            var definitionversion = default(string);

                            try
                            {
                                // First source is the Version attribute under the
                                // VelraniaDashboard element in the JSON form of Definition, where
                                // attributes carry an @ prefix. A missing token throws, and the
                                // exception is swallowed.
                                definitionversion = obj.SelectToken("Definition.VelraniaDashboard.@Version").Value<string>();
                            }
                            catch { }

                            // Falls back to the XML that step 27 wrote to DefinitionString.
                            if (string.IsNullOrEmpty(definitionversion))
                            {
                                try
                                {
                                    var definition = obj.SelectToken("DefinitionString").Value<string>();
                                    // DescendantsAndSelf includes the root, so a DefinitionString
                                    // whose root is VelraniaDashboard with Version 2 yields 2.
                                    // Without such an element or attribute, the call throws and
                                    // the value stays null.
                                    definitionversion = XElement.Parse(definition).DescendantsAndSelf("VelraniaDashboard").First().Attribute("Version").Value;
                                }
                                catch { }
                            }

                            // Stores DefinitionVersion, which is null when neither source worked,
                            // and deletes Definition. The patch runs on the server, so no session
                            // copy is involved.
                            commands.Patch(document.Key, new ScriptedPatchRequest()
                            {
                                Script = @"
                                    this.DefinitionVersion = definitionVersion;
                                    delete this.Definition;
                                ",
                                Values = { { "definitionVersion", definitionversion } }
                            }, true);
                        }
                    }

                    RavenDbUtil.ForceServerGC(store);

                    return 44;
                    }
                },
                { 45, () => {
                    // convert old CSV imported data to JSON documents in attachments

                    var commands = store.DatabaseCommands;
                    // attachments is built lazily with Concat and is evaluated only once
                    // collection has ended.
                    var attachments = Enumerable.Empty<Attachment>();
                    int offset = 0;

                    while (true)
                    {
                        // Collects every dashboard data attachment header, page by page, using the
                        // prefix step 43 wrote.
                        var usc = commands.GetAttachmentHeadersStartingWith("data:dashboard:", offset, Int32.MaxValue);

                        if (usc.Count() == 0)
                            break;

                        offset += usc.Count();

                        attachments = attachments.Concat(usc);
                    }

                    offset = 0;
                    IEnumerable<Attachment> hsc;
                    Attachment attachment;
                    string name, json;
                    JsonDocument[] dataviews;

                    while (true)
                    {
                        dataviews = commands.StartsWith("dataview/", null, offset, Int32.MaxValue);

                        if (dataviews.Length == 0)
                            break;

                        offset += dataviews.Length;

                        foreach (var dataview in dataviews)
                        {
                            // Only dataviews without a KpiId take part; views with a KPI are left
                            // out.
                            var kpiId = dataview.DataAsJson.SelectToken("KpiId").Value<string>();

                            if (String.IsNullOrEmpty(kpiId))
                            {
                                // The trailing colon limits the prefix to this one view:
                                // data:dataview:dataview/1: does not match
                                // data:dataview:dataview/10:.
                                name = "data:dataview:" + dataview.Key + ":";

                                int headeroffset = 0;

                                while (true)
                                {
                                    hsc = commands.GetAttachmentHeadersStartingWith(name, headeroffset, Int32.MaxValue);

                                    if (hsc.Count() == 0)
                                        break;

                                    headeroffset += hsc.Count();

                                    attachments = attachments.Concat(hsc);
                                }
                            }
                        }
                    }

                    // Evaluates the chained Concat once into an array before any attachment is
                    // rewritten.
                    attachments = attachments.ToArray();

                    foreach (var attachment2 in attachments)
                    {
                        // Headers carry no content, so each attachment is fetched again by key to
                        // read its data.
                        attachment = commands.GetAttachment(attachment2.Key);

                        json = null;

                        using (var stream = attachment.Data())
                        using (var reader = new StreamReader(stream))
                        {
                            json = reader.ReadToEnd();
                        }

                        // Empty attachments are left as they are.
                        if (!string.IsNullOrEmpty(json))
                        {
                            // Content that does not both start with { and end with } is treated as
                            // CSV. Content already in that form is skipped, so a second run leaves
                            // converted data alone.
                            if (!json.StartsWith("{") || !json.EndsWith("}"))
                            {
                                try
                                {
                                    _logger.Info("Converting data attachment \"{0}\" from CSV to JSON...", attachment2.Key);

                                    // Parses the CSV into a table and serializes that table to
                                    // JSON, both through DataUtil.
                                    var table = DataUtil.DeserializeFromCsv(json);
                                    json = DataUtil.SerializeToJson(table);

                                    using (var stream = new MemoryStream())
                                    using (var writer = new StreamWriter(stream))
                                    {
                                        writer.Write(json);
                                        writer.Flush();

                                        stream.Position = 0;

                                        // Overwrites the attachment under the same key, so the
                                        // dashboard or dataview still refers to it unchanged.
                                        commands.PutAttachment(attachment2.Key, null, stream, new RavenJObject());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A conversion failure is logged with the key and the loop
                                    // moves on, leaving that attachment in CSV form.
                                    _logger.Error("Failed to convert data attachment \"{0}\" from CSV to JSON: {1}", attachment2.Key, ex.Message);
                                }
                            }
                        }
                    }

                    RavenDbUtil.ForceServerGC(store);

                    return 45;
                    }
                },
                { 46, () => {

                    // Every dashboard is saved after its callback, because the Action overload of
                    // PerformForAll always asks for a save.
                    PerformForAll<Dashboard>(store, "dashboard/",  x => {
                        _logger.Info("Hashing data for {0}...", x.Id);

                        foreach (var dataitem in x.Data)
                        {
                            var sourceid = "data:dashboard:" + x.Guid + ":" + dataitem.Guid;
                            // Loads the attachment content back into dataitem.Data, using the key
                            // format from step 43.
                            DataUtil.MaterializeDataItemFromAttachment(store, sourceid, dataitem);
                            // Stores the MD5 of the data and clears Data again, so the saved
                            // document keeps only the hash.
                            dataitem.Hash = CryptoUtil.GetMd5(dataitem.Data);
                            dataitem.Data = null;
                        }
                    });

                    PerformForAll<DataView>(store, "dataview/",  x => {
                        _logger.Info("Hashing data for {0}...", x.Id);

                        foreach (var dataitem in x.DataItems)
                        {
                            // Does the same for dataview items, with the UserId-suffixed key of
                            // step 43.
                            var sourceid = "data:dataview:" + x.Id + ":" + dataitem.Guid + ":" + (dataitem.UserId ?? "");
                            DataUtil.MaterializeDataItemFromAttachment(store, sourceid, dataitem);
                            dataitem.Hash = CryptoUtil.GetMd5(dataitem.Data);
                            dataitem.Data = null;
                        }
                    });

                    return 46;
                    }
                },
                { 47, () => {

                    // Builds one AssetInfo per listed item from the attachment whose key is the
                    // asset ID, a colon and the item name, such as asset/5:logo.png.
                    PerformForAll<Asset>(store, "asset/",  x => {
                        _logger.Info("Hashing data for {0}...", x.Id);

                        foreach (var item in x.Items)
                        {
                            try
                            {
                                var sourceid = String.Format("{0}:{1}", x.Id, item);
                                var attachment = store.DatabaseCommands.GetAttachment(sourceid);

                                using (var stream = attachment.Data())
                                {
                                    // The hash is computed directly from the attachment stream.
                                    x.Infos.Add(new AssetInfo() { Name = item, Hash = CryptoUtil.GetMd5(stream) });
                                }
                            }
                            catch
                            {
                                // An item whose attachment cannot be read, or for which
                                // GetAttachment returns nothing, is logged and gets no AssetInfo.
                                _logger.Error("Can't hash data for {0} {1}...", x.Id, item);
                            }
                        }

                        // Items is emptied after the loop whether or not each item was hashed, so
                        // from now on Infos alone lists the asset's content.
                        x.Items.Clear();
                    });

                    return 47;
                    }
                },
                { 48, () =>
                    {
                        return 48;
                    }
                },
                { 49, () => {

                    // Sets CanCacheData true on every dashboard and saves each one.
                    PerformForAll<Dashboard>(store, "dashboard/",  x => {
                        x.CanCacheData = true;
                    });

                    return 49;
                }
                },
                { 50, () => {

                    // Uses the session-aware overload. The callback returns true only when it
                    // changed the dashboard, so unchanged dashboards are not saved.
                    PerformForAll<Dashboard>(store, "dashboard/",  (s, x) => {
                        // An empty StyleName becomes Default.
                        if (string.IsNullOrEmpty(x.StyleName))
                        {
                            _logger.Info("Setting default style for {0}...", x.Id);
                            x.StyleName = "Default";
                            return true;
                        }
                        else if (x.StyleName.ToUpper() == "CUSTOM")
                        {
                            // Custom-style dashboards, matched case-insensitively through ToUpper,
                            // are only touched when a background or highlight colour is empty.
                            if (string.IsNullOrEmpty(x.BackgroundColor) || string.IsNullOrEmpty(x.HighlightColor))
                            {
                                // Candidate assets come from the dashboard's
                                // Raven-Cascade-Delete-Documents metadata; entries that do not
                                // start with asset/ are ignored.
                                var refs = s.Advanced.GetMetadataFor(x)["Raven-Cascade-Delete-Documents"];

                                if (refs != null)
                                {
                                    foreach (var str in refs.Values<string>())
                                    {
                                        if (str.StartsWith("asset/"))
                                        {
                                            // Looks for an attachment keyed by the asset ID, a
                                            // colon and Windows8-Style.xaml; assets without it are
                                            // passed over.
                                            var attachment = store.DatabaseCommands.GetAttachment(string.Format("{0}:Windows8-Style.xaml", str));

                                            if (attachment != null)
                                            {
                                                using (var stream = attachment.Data())
                                                {
                                                    var xelem = System.Xml.Linq.XDocument.Load(stream).Root;
                                                    var bkattr = default(System.Xml.Linq.XAttribute);
                                                    var hiattr = default(System.Xml.Linq.XAttribute);

                                                    // Accent is a string compared with true.ToString(),
                                                    // which is True, so only that exact casing selects
                                                    // the accent attributes.
                                                    if (x.Accent == true.ToString())
                                                    {
                                                        bkattr = xelem.Attribute("AccentBackground");
                                                        hiattr = xelem.Attribute("AccentSubTitleBrush");
                                                    }
                                                    else
                                                    {
                                                        bkattr = xelem.Attribute("Background");
                                                        hiattr = xelem.Attribute("SubTitleBrush");
                                                    }

                                                    // Colours already set are kept. Only empty ones take
                                                    // the attribute value, and an absent attribute
                                                    // leaves them empty.
                                                    if (string.IsNullOrEmpty(x.BackgroundColor) && bkattr != null)
                                                        x.BackgroundColor = bkattr.Value;

                                                    if (string.IsNullOrEmpty(x.HighlightColor) && hiattr != null)
                                                        x.HighlightColor = hiattr.Value;

                                                    // Returns after the first asset that has the style
                                                    // attachment, even if that asset supplied no colour,
                                                    // so further assets are not read.
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Reached when nothing was changed, so the session is not saved.
                        return false;
                    });

                    return 50;
                }
                },
                { 51, () =>
                    {
                        // import built-in maps

                        var zipstrm = typeof(SchemaUpdates).Assembly.GetManifestResourceStream("Velrania.Server.Service.Resources.Maps.zip");
                        // Reads the embedded Maps.zip resource once for the whole step; built-in
                        // maps are taken from its entries below.
                        var zipfile = ZipFile.Read(zipstrm);

                        _logger.Info("Updating maps...");

                        // Dashboards are walked one at a time by position, with ForceServerGC
                        // before every 50th, as in step 43.
                        Dashboard dashboard = null;
                        int gcCounter = 0;

                        do
                        {
                            if ((gcCounter + 1) % 50 == 0)
                                RavenDbUtil.ForceServerGC(store);

                            using (var session = store.OpenSession())
                            {
                                dashboard = session.Advanced.LoadStartingWith<Dashboard>("dashboard/", start: gcCounter, pageSize: 1).SingleOrDefault();

                                if (dashboard != null)
                                {
                                    // The XML definition comes from DefinitionString, which step
                                    // 27 set; only GalleryElement nodes with a Map attribute are
                                    // considered.
                                    var definition = XElement.Parse(dashboard.DefinitionString);
                                    var galleryelements = definition.Descendants("GalleryElement").Where(ge => ge.Attribute("Map") != null);

                                    foreach (var gelem in galleryelements)
                                    {
                                        var mstrm = default(Stream);
                                        var dstrm = default(Stream);

                                        var asset = default(Asset);

                                        var mapattr = gelem.Attribute("Map");

                                        // A Map value of Custom means the shape files are expected
                                        // in an existing asset; any other value names a built-in
                                        // map in the zip.
                                        if (mapattr.Value == "Custom")
                                        {
                                            var mapcustomattr = gelem.Attribute("MapCustomPath");
                                            _logger.Info("Found custom map {0} in {1}", mapcustomattr.Value, dashboard.Id);

                                            // Drops .shp from MapCustomPath, so regions.shp gives
                                            // regions.
                                            var mapname = mapcustomattr.Value.Replace(".shp", "");

                                            // The UniqueId has the format
                                            // map:HubId:DashboardId:name, for example
                                            // map:hub/1:dashboard/3:regions. The built-in branch
                                            // uses the same format, so both kinds of map are found
                                            // the same way.
                                            var uniqueid = string.Format("map:{0}:{1}:{2}", dashboard.HubId, dashboard.Id, mapname);

                                            asset = session.LoadByUniqueConstraint<Asset>(x => x.UniqueId, uniqueid);

                                            if (asset != null)
                                            {
                                                var assetMapPath = string.Format("{0}:shp", asset.Id);
                                                var assetDataPath = string.Format("{0}:dbf", asset.Id);

                                                var attachmentmap = store.DatabaseCommands.GetAttachment(assetMapPath);
                                                var attachmentdata = store.DatabaseCommands.GetAttachment(assetDataPath);

                                                // Streams are only opened when both the shp and dbf
                                                // attachments exist; otherwise the element is not
                                                // converted.
                                                if (attachmentmap != null && attachmentdata != null)
                                                {
                                                    mstrm = attachmentmap.Data();
                                                    dstrm = attachmentdata.Data();
                                                }
                                            }
                                            else
                                            {
                                                // A custom map without a matching asset is logged
                                                // and not converted, since asset stays null.
                                                _logger.Info("Couldn't load asset for existing custom map {0} for {1}", mapcustomattr.Value, dashboard.Id);
                                            }
                                        }
                                        else
                                        {
                                            _logger.Info("Found built-in map {0} in {1}", mapattr.Value, dashboard.Id);

                                            // The built-in map name is the element's Name, a dot
                                            // and the lower-cased map value: Name Gallery1 with
                                            // Map USA gives Gallery1.usa.
                                            var mapname = String.Format("{0}.{1}", gelem.Attribute("Name").Value, mapattr.Value.ToLowerInvariant());
                                            var uniqueid = string.Format("map:{0}:{1}:{2}", dashboard.HubId, dashboard.Id, mapname);

                                            asset = session.LoadByUniqueConstraint<Asset>(x => x.UniqueId, uniqueid);

                                            // Creates the map asset only when no asset with this
                                            // UniqueId exists, so a second run reuses the asset
                                            // created before.
                                            if (asset == null)
                                            {
                                                asset = new Asset()
                                                {
                                                    AssetType = "map",
                                                    ContainerId = dashboard.Id,
                                                    HubId = dashboard.HubId,
                                                    Name = mapname
                                                };

                                                session.Store(asset);
                                                // Saves once to obtain the asset ID before
                                                // UpdateAuthorizationPath and UpdateConstraints are
                                                // called, then saves again with their results.
                                                session.SaveChanges();

                                                asset.UpdateAuthorizationPath();
                                                asset.UpdateConstraints();

                                                session.SaveChanges();
                                            }

                                            // Zip entry names are Maps/ plus the map value
                                            // lower-cased with spaces removed: North America gives
                                            // Maps/northamerica.shp and Maps/northamerica.dbf.
                                            var mapfilename = "Maps/" + mapattr.Value.ToLower().Replace(" ", "") + ".shp";
                                            var dbffilename = mapfilename.Replace(".shp", ".dbf");

                                            var mapentry = zipfile[mapfilename];
                                            var dbfentry = zipfile[dbffilename];

                                            if (mapentry != null && dbfentry != null)
                                            {
                                                // Both entries are extracted into memory and
                                                // rewound, so the layer loader reads them from the
                                                // start.
                                                mstrm = new MemoryStream();
                                                mapentry.Extract(mstrm);
                                                mstrm.Seek(0, SeekOrigin.Begin);

                                                dstrm = new MemoryStream();
                                                dbfentry.Extract(dstrm);
                                                dstrm.Seek(0, SeekOrigin.Begin);
                                            }
                                            else
                                            {
                                                // A map missing from the package is logged; the
                                                // asset stays in place, but no conversion happens.
                                                _logger.Info("Built-in map {0} not found in maps zip package!", mapfilename);
                                            }
                                        }

                                        // additional generate and replace geojson

                                        if (mstrm != null && dstrm != null && asset != null)
                                        {
                                            // An asset that already has a json info entry is not
                                            // converted again.
                                            if (asset.Infos.Any(i => i.Name == "json"))
                                            {
                                                _logger.Info("Found existing JSON map in {0}, skipping...", dashboard.Id);
                                                mstrm.Dispose();
                                                dstrm.Dispose();
                                            }
                                            else
                                            {
                                                _logger.Info("Converting {0} map for gallery element {1} in {2}", mapattr.Value, gelem.Name, dashboard.Id);

                                                try
                                                {
                                                    // The two streams are disposed after the conversion,
                                                    // whether it succeeds or throws.
                                                    using (mstrm)
                                                    using (dstrm)
                                                    {
                                                        var layer = new MapLayer();

                                                        // Chooses projection settings by the lower-cased map
                                                        // name. The values are passed to
                                                        // AlbersMapProjection, Rect and MapTranslation as
                                                        // given, and a name with no case keeps the MapLayer
                                                        // defaults.
                                                        switch (mapattr.Value.ToLower())
                                                        {
                                                            case "canada":
                                                                layer.MapProjection = new AlbersMapProjection() { FirstStandardParallel = 49, SecondStandardParallel = 77, Origin = new Point(-100.0, 20.0) };
                                                                break;

                                                            case "china":
                                                                layer.MapProjection = new AlbersMapProjection() { FirstStandardParallel = 30, SecondStandardParallel = 45, Origin = new Point(110.0, 0.0) };
                                                                break;

                                                            case "europe":
                                                                layer.CoordinateBoundingBox = new Rect(-5.0, 35.0, 45.0, 35.0);
                                                                layer.MapProjection = new AlbersMapProjection() { FirstStandardParallel = 30, SecondStandardParallel = 60, Origin = new Point(10.0, 0.0) };
                                                                break;

                                                            case "russia":
                                                                layer.MapProjection = new AlbersMapProjection() { FirstStandardParallel = 52, SecondStandardParallel = 64, Origin = new Point(105.0, 0.0) };
                                                                break;

                                                            case "usa":
                                                                layer.CoordinateBoundingBox = new Rect(-123.0, 25.0, 51.0, 25.0);
                                                                layer.MapProjection = new AlbersMapProjection() { FirstStandardParallel = 33, SecondStandardParallel = 45, Origin = new Point(-96.0, 0.0) };
                                                                layer.MapTranslations.Add(new MapTranslation() { FromBoundingBox = new Rect(-176.0, 50.0, 60.0, 35.0), ToBoundingBox = new Rect(-123.0, 21.0, 15.0, 15.0) });
                                                                layer.MapTranslations.Add(new MapTranslation() { FromBoundingBox = new Rect(-161.0, 18.0, 7.0, 5.0), ToBoundingBox = new Rect(-110.0, 24.0, 7.0, 5.0) });
                                                                break;
                                                        }

                                                        // Passes the shp stream first and the dbf stream
                                                        // second.
                                                        layer.Load(mstrm, dstrm);

                                                        // Keeps only the first metadata value of each shape,
                                                        // stored under the single key name; a shape with no
                                                        // metadata gets the default value.
                                                        foreach (var item in layer.Items)
                                                        {
                                                            var metavalue = item.MetaData.Values.FirstOrDefault();
                                                            item.MetaData.Clear();
                                                            item.MetaData["name"] = metavalue;
                                                        }

                                                        var json = layer.GetGeoJSON();

                                                        // The GeoJSON is stored as an attachment keyed by
                                                        // the asset ID plus :json, next to the asset's other
                                                        // attachments.
                                                        var uid = asset.Id + ":json";

                                                        using (var jsonstream = new MemoryStream())
                                                        using (var writer = new StreamWriter(jsonstream))
                                                        {
                                                            writer.Write(json);
                                                            writer.Flush();

                                                            jsonstream.Position = 0;
                                                            store.DatabaseCommands.PutAttachment(uid, null, jsonstream, new RavenJObject() { });

                                                            // Rewinds the stream after the upload, so the MD5
                                                            // covers the full content.
                                                            jsonstream.Seek(0, SeekOrigin.Begin);
                                                            asset.Infos.Add(new AssetInfo() { Name = "json", Hash = CryptoUtil.GetMd5(jsonstream) });
                                                        }

                                                        // Asset.Size becomes the sum of all attachment sizes
                                                        // under the asset's ID prefix, now including the new
                                                        // JSON.
                                                        asset.Size = store.DatabaseCommands.GetAttachmentHeadersStartingWith(asset.Id + ":", 0, int.MaxValue).Sum(x => x.Size);
                                                        asset.Modified = DateTime.UtcNow;

                                                        // Saves the new info, size and time first; the
                                                        // cascade metadata is then added and saved in a
                                                        // second round.
                                                        session.SaveChanges();

                                                        session.Advanced.AddCascadingChildAttachments(asset, new[] { uid });
                                                        session.SaveChanges();

                                                        _logger.Info("Successfully converted and submitted JSON map for gallery element {0} in {1}", gelem.Name, dashboard.Id);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    // Conversion errors are logged at Info level, and
                                                    // the next gallery element is processed.
                                                    _logger.Info("Failed conversion gallery element {0} in {1}: {2}", gelem.Name, dashboard.Id, e.Message);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Moves to the next dashboard position; a dashboard without matching
                            // gallery elements still counts.
                            gcCounter++;

                        } while (dashboard != null);

                        return 51;
                    }
                },
                { 52, () => {

                    // Dashboard groups, and dashboards below, lose their Owner security group: its
                    // ID is removed from SecurityGroups, from AuthorizationsAllowed and from the
                    // cascading children, and its document is deleted.
                    PerformForAll<DashboardGroup>(store, "dashboardgroup/",  (s, x) => {

                        // SecurityGroups is read as key-value pairs. The value for the key Owner
                        // is the group document ID, or null when there is no Owner entry.
                        var ownergroupid = x.SecurityGroups.Where(sg => sg.Key == "Owner").Select(sg => sg.Value).SingleOrDefault();

                        if (ownergroupid != null)
                        {
                            _logger.Info("Removing ownership of {0}. {1}...", x.Id, ownergroupid);

                            x.SecurityGroups.Remove("Owner");
                            // Removes every grant whose Operator is the owner group; grants for
                            // other operators stay.
                            x.AuthorizationsAllowed = x.AuthorizationsAllowed.Where(a => a.Operator != ownergroupid).ToArray();

                            s.Advanced.RemoveCascadingChildDocuments(x, new[] { ownergroupid });

                            // Deletes the group document directly through the database commands,
                            // outside the session, so it is gone even before this session saves.
                            store.DatabaseCommands.Delete(ownergroupid, null);
                        }

                        // Always asks for a save, including for groups without an owner, where
                        // nothing changed.
                        return true;
                    });


                    PerformForAll<Dashboard>(store, "dashboard/",  (s, x) => {

                        var ownergroupid = x.SecurityGroups.Where(sg => sg.Key == "Owner").Select(sg => sg.Value).SingleOrDefault();

                        if (ownergroupid != null)
                        {
                            _logger.Info("Removing ownership of {0}. {1}...", x.Id, ownergroupid);

                            x.SecurityGroups.Remove("Owner");
                            x.AuthorizationsAllowed = x.AuthorizationsAllowed.Where(a => a.Operator != ownergroupid).ToArray();

                            s.Advanced.RemoveCascadingChildDocuments(x, new[] { ownergroupid });

                            store.DatabaseCommands.Delete(ownergroupid, null);
                        }

                        return true;
                    });

                    // Assets, and asset containers below, have OwnerId removed by a server-side
                    // patch. The callback returns false so that the session does not save its
                    // loaded copy afterwards.
                    PerformForAll<Asset>(store, "asset/",  x => {

                        _logger.Info("Removing ownership of {0}....", x.Id);

                        store.DatabaseCommands.Patch(x.Id, new ScriptedPatchRequest()
                        {
                            Script = @"delete this.OwnerId;"
                        });

                        return false;
                    });

                    PerformForAll<AssetContainer>(store, "assetcontainer/",  x => {

                        _logger.Info("Removing ownership of {0}....", x.Id);

                        store.DatabaseCommands.Patch(x.Id, new ScriptedPatchRequest()
                        {
                            Script = @"delete this.OwnerId;"
                        });

                        return false;
                    });

                    PerformForAll<Hub>(store, "hub/",  x => {

                        _logger.Info("Modifying ownership of {0}....", x.Id);

                        // The owner ID is passed to _.map as its this argument, so a member's
                        // IsOwner becomes true only when its UserId equals OwnerId. Grants and
                        // metadata permissions for that user are then dropped, and OwnerId is
                        // deleted.
                        store.DatabaseCommands.Patch(x.Id, new ScriptedPatchRequest()
                        {
                            Script = @"var ownerid = this.OwnerId;
                                   _.map(this.Members, function(member) {
                                       if (member.UserId == this) {
                                           member.IsOwner = true;
                                       }
                                       else {
                                           member.IsOwner = false;
                                       }
                                       return member;
                                   }, ownerid);
                                   this.AuthorizationsAllowed = _.reject(this.AuthorizationsAllowed, { 'Operator' : ownerid });
                                   this['@metadata']['Raven-Document-Authorization']['Permissions'] =  _.reject(this['@metadata']['Raven-Document-Authorization']['Permissions'], { 'User' : ownerid });
                                   delete this.OwnerId;"
                        });

                        return false;
                    });

                    return 52;
                }
                },
                { 53, () => {

                    // Splits each dataview's cascading attachments. Keys starting with
                    // data:dataview: move into ChildAttachments in the document body, and all
                    // other keys stay in the Raven-Cascade-Delete-Attachments metadata.
                    PerformForAll<DataView>(store, "dataview/",  x => {

                        _logger.Info("Moving child attachment references to json body {0}....", x.Id);

                        store.DatabaseCommands.Patch(x.Id, new ScriptedPatchRequest()
                        {
                            Script = @"var att = _.filter(this['@metadata']['Raven-Cascade-Delete-Attachments'], function(item) {
                                               return item.indexOf('data:dataview:') == 0;
                                           });
                                           this.ChildAttachments = att;
                                           this['@metadata']['Raven-Cascade-Delete-Attachments'] = _.filter(this['@metadata']['Raven-Cascade-Delete-Attachments'], function(item) {
                                               return item.indexOf('data:dataview:') != 0;
                                           });"
                        });

                        // The patch already changed the document on the server, so the session
                        // copy is not saved.
                        return false;
                    });

                    return 53;
                }
                },
                { 54, () => {

                    PerformForAll<Dashboard>(store, "dashboard/",  x => {

                        _logger.Info("Updating datasource references for {0}....", x.Id);

                        // Converts the DataSources list into DataSourceItems of Type, Name and
                        // Guid, then deletes DataSources. Each source entry is an object whose key
                        // is the source type and whose value holds @Name and #text. An entry Csv
                        // with @Name Sales and #text g1 becomes Type Csv, Name Sales, Guid g1; an
                        // entry with several keys keeps the values of the last one.
                        store.DatabaseCommands.Patch(x.Id, new ScriptedPatchRequest()
                        {
                            Script = @"var items = [];
                                   _.forEach(this.DataSources, function(ds){
                                       var dsi = { 'Type' : null, 'Name' : null, 'Guid' : null };
                                       _.forIn(ds, function(value, key) {
                                           dsi.Type = key;
                                           _.forIn(value, function(innervalue, innerkey) {
                                               if (innerkey === '@Name') {
                                                   dsi.Name = innervalue;
                                               }
                                               if (innerkey === '#text') {
                                                   dsi.Guid = innervalue;
                                               }
                                           });
                                       });
                                       items.push(dsi);
                                   }, items);

                                   this.DataSourceItems = items;
                                   delete this.DataSources;"
                        });

                        return false;
                    });

                    return 54;
                }
                },
                { 55, () =>
                    {
                        // Changes no data and only returns 55.
                        return 55;
                    }
                },
                { 56, () => {

                    Func<IDocumentSession, User, bool> UserLambda = (s, u) => {

                        _logger.Info("Updating user {0}....", u.Username);

                        var metadata = s.Advanced.GetMetadataFor(u);

                        // Reads the entries listed in the Ensure-Unique-Constraints metadata; an
                        // entry may be a plain property name or a config object.
                        var constraints = metadata["Ensure-Unique-Constraints"].Values().ToArray();

                        var newconstraints = new List<RavenJToken>();

                        foreach (var constraint in constraints)
                        {
                            // Plain string entries become ConstraintConfig objects,
                            // case-insensitive only for Username and Email.
                            if (constraint is RavenJValue)
                            {
                                var string_constraint = constraint.Value<string>();

                                var value = new ConstraintConfig()
                                {
                                    Name = string_constraint,
                                    CaseInsensitive = (string_constraint == "Username" || string_constraint == "Email") ? true : false,
                                };

                                newconstraints.Add(RavenJToken.FromObject(value));
                            }
                            else
                            {
                                // Object entries are kept, with CaseInsensitive forced to true for
                                // Username and Email and left unchanged for other names.
                                var config = (RavenJObject)constraint;
                                var name = config.Value<string>("Name");
                                
                                if (name == "Username" || name == "Email")
                                    config["CaseInsensitive"] = true;

                                newconstraints.Add(config);
                            }
                        }

                        // Replaces the metadata list with the rebuilt one; the user is saved with
                        // it because the callback returns true.
                        metadata["Ensure-Unique-Constraints"] = new RavenJArray(newconstraints);

                        // Checks the user against the unique constraints; documents found that are
                        // not this user indicate a clash.
                        var conresult = s.CheckForUniqueConstraints(u);

                        var hits = conresult.LoadedDocuments.Where(x => x.Id != u.Id).ToArray();

                        // Only an Email clash, compared ignoring case, is resolved. The email is
                        // prefixed with a GUID-like string from StringUtil so that it no longer
                        // equals the other user's, and UpdateAuthorizationPath is called after the
                        // change.
                        if (hits.Length > 0 && hits.Any(x => string.Equals(x.Email, u.Email, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            u.Email = StringUtil.GetGuidlikeString() + u.Email;
                            u.UpdateAuthorizationPath();
                        }

                        return true;
                    };

                    PerformForAll<User>(store, "user/", UserLambda);

                    return 56;
                }
                },
                { 57, () => {

                    Func<IDocumentSession, DataView, bool> DataViewLambda = (s, dv) => {

                        string script;

                        // A dataview whose Guids map has the master key _ copies that value into
                        // the top-level Guid.
                        if (dv.Guids.ContainsKey("_"))
                        {
                            _logger.Info("Copying master GUID for {0}...", dv.Id);

                            script = @"this.Guid = this.Guids['_'];";
                        }
                        else
                        {
                            _logger.Info("Creating missing master GUID for {0}...", dv.Id);

                            // Otherwise a new value is generated and written to both Guid and
                            // Guids['_'], embedded in the script text as a quoted literal.
                            script = string.Format("this.Guid = '{0}'; this.Guids['_'] = this.Guid;", Guid.NewGuid().ToHexatridecimalString());
                        }

                        // Patched on the server; the callback returns false so the loaded copy is
                        // not saved over the patch.
                        store.DatabaseCommands.Patch(dv.Id, new ScriptedPatchRequest()
                        {
                            Script = script
                        });

                        return false;
                    };

                    PerformForAll<DataView>(store, "dataview/", DataViewLambda);

                    return 57;
                }
                },
                { 58, () => {

                    Func<IDocumentSession, User, bool> UserLambda = (s, u) => {

                        _logger.Info("Adding IsLockedOut property to {0}...", u.Id);

                        // Adds IsLockedOut false to each user through a server-side patch.
                        store.DatabaseCommands.Patch(u.Id, new ScriptedPatchRequest()
                        {
                            Script = @"this.IsLockedOut = false;"
                        });

                        return false;
                    };

                    PerformForAll<User>(store, "user/", UserLambda);

                    return 58;
                }
                },
                { 59, () => {

                    // The key comes from SettingsUtil; when it is empty or whitespace, the step
                    // does nothing except return 59.
                    var masterkey = SettingsUtil.DB_ENCRYPTION_KEY;

                    if (!string.IsNullOrWhiteSpace(masterkey))
                    {
                        Func<IDocumentSession, DataConnection, bool> DataConnectionLambda = (s, dc) =>
                        {
                            _logger.Info("Encrypting data connection {0}...", dc.Id);

                            // Creates an instance of the concrete connection type named by
                            // DataType, so that type's own Encrypt runs over the properties.
                            var csType = TypeUtil.GetDataConnectionType(dc.DataType);
                            var tmpdc = Activator.CreateInstance(csType) as DataConnection;
                            tmpdc.Properties = dc.Properties;
                            tmpdc.Encrypt(masterkey);
                            // Copies the encrypted properties back onto the loaded connection,
                            // which is saved because the callback returns true.
                            dc.Properties = tmpdc.Properties;

                            return true;
                        };

                        PerformForAll<DataConnection>(store, "dataconnection/", DataConnectionLambda);
                    }

                    return 59;
                }
                },
                { 60, () => {

                    // Deletes the instanceid and db_encryption_key entries from the Settings of
                    // the instance document.
                    store.DatabaseCommands.Patch(SettingsUtil.INSTANCE_ID, new ScriptedPatchRequest()
                    {
                        Script = @"delete this.Settings.instanceid; delete this.Settings.db_encryption_key;"
                    });

                    return 60;
                }
                },
                { 61, () =>
                    {
                        // Changes no data and only returns 61.
                        return 61;
                    }
                },
                { 62, () => {

                    Func<IDocumentSession, DataView, bool> DataViewLambda = (s, dv) => {

                        // Compares the Crontab string exactly, so differently spaced forms of the
                        // same schedule do not match. Only matching dataviews get IsActive false
                        // and lose their Active field.
                        if (dv.Crontab == "0 5 31 2 *")
                        {
                            _logger.Info("Fixing one-time dataview {0}....", dv.Id);

                            store.DatabaseCommands.Patch(dv.Id, new ScriptedPatchRequest()
                            {
                                Script = @"this.IsActive = false; delete this.Active;"
                            });
                        }

                        // Returns false because the change was made by the server-side patch.
                        return false;
                    };

                    PerformForAll<DataView>(store, "dataview/", DataViewLambda);

                    return 62;
                }
                }
            };
        }

        /// <summary>
        /// Overload for callbacks that always change the document: it wraps the action so that
        /// every document is saved.
        /// </summary>
        private static void PerformForAll<T>(IDocumentStore store, string idstartswith, Action<T> sessionaction)
        {
            PerformForAll<T>(store, idstartswith, (T t) => {
                sessionaction(t);
                return true;
            });
        }

        /// <summary>
        /// Overload for callbacks that decide about saving but need no session; the session is not
        /// passed to them.
        /// </summary>
        private static void PerformForAll<T>(IDocumentStore store, string idstartswith, Func<T, bool> sessionfunc)
        {
            PerformForAll<T>(store, idstartswith, (IDocumentSession s, T t) => {
                return sessionfunc(t);
            });
        }

        /// <summary>
        /// Visits every document whose ID starts with idstartswith, one per session, by position: 0
        /// first, then 1, and so on until a position returns nothing. The callback gets that
        /// session and the document, and returns true to have the session saved. Because documents
        /// are found by position, a callback must not add or remove documents under the same
        /// prefix, or later ones are skipped or visited twice.
        /// </summary>
        private static void PerformForAll<T>(IDocumentStore store, string idstartswith, Func<IDocumentSession, T, bool> sessionfunc)
        {
            T t;
            // gcCounter is both the current position and the count of documents visited.
            int gcCounter = 0;

            do
            {
                // ForceServerGC runs before every 128th document, when gcCounter is 127, 255 and
                // so on, and once more after the loop.
                if ((gcCounter + 1) % 128 == 0)
                    RavenDbUtil.ForceServerGC(store);

                using (var session = store.OpenSession())
                {
                    // A single-document page at the current position; it is null past the end,
                    // which stops the loop.
                    t = session.Advanced.LoadStartingWith<T>(idstartswith, start: gcCounter, pageSize: 1).SingleOrDefault();

                    if (t != null)
                    {
                        // Saves in the same session that loaded the document, so changes made to
                        // the tracked entity are stored, while changes made by server-side patches
                        // inside the callback do not depend on this save.
                        if (sessionfunc(session, t))
                            session.SaveChanges();
                    }
                }

                // Advances to the next position after each document, whether or not it was saved.
                gcCounter++;

            } while (t != null);

            // A final ForceServerGC call once every document under the prefix has been visited.
            RavenDbUtil.ForceServerGC(store);
        }
    }
}
