/*
 * Supplies data provider schemas by merging XML definitions embedded in the assembly with
 * user-defined ones, and builds, merges, resolves and validates schemas against concrete data
 * providers. The merged set of enabled schemas is loaded once into a static cache shared by every
 * instance of the service. Each public read hands out deep copies made by Clone, so callers may
 * change what they get without touching the cache. User schemas come from XML files on disk when
 * running inside the core service, and otherwise from the administration REST endpoint. A user
 * schema replaces an embedded one whose id matches ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Schema;
using System.IO;
using System.Net;

using Raven.Client;
using Raven.Imports.Newtonsoft.Json;

using NLog;
using RestSharp;

using Velrania.Server.Core.Util;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.DataProviders;

namespace Velrania.Server.Core.Services
{
    public class DataProviderService : IDataProviderService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all instances and stays null until a load succeeds, so a failed load is tried
        /// again on the next call.
        /// </summary>
        private static IEnumerable<DataProviderSchema> dataProviderSchemas;
        /// <summary>
        /// Guards the first load so that concurrent callers build the cache only once.
        /// </summary>
        private static object loadDataProviderSchemasMutex = new object();

        private IDataProviderSchemaFactory _factory;
        private IDataProviderSchemaSerializer _serializer;
        private IDataProviderSchemaValidator _validator;
        private IDocumentStore _store;
        private IInstanceService _instance;

        public DataProviderService(IDocumentStore store, IInstanceService instance)
        {
            _store = store;
            _instance = instance;
            _factory = new DataProviderSchemaFactory();
            // The serializer gets the same factory, so deserialized schemas are created the same
            // way as those built here.
            _serializer = new DataProviderSchemaSerializer(_factory);
            _validator = new DataProviderSchemaValidator();
        }

        public IEnumerable<DataProviderSchema> GetDataProviderSchemas()
        {
            // The outer check skips locking once the cache is filled. The inner check is needed
            // because another thread may have finished the load while this one waited for the
            // lock.
            if (DataProviderService.dataProviderSchemas == null)
            {
                var lockTaken = false;

                try
                {
                    Monitor.Enter(DataProviderService.loadDataProviderSchemasMutex, ref lockTaken);
                    if (DataProviderService.dataProviderSchemas == null)
                    {
                        try
                        {
                            // The typed null selects the IEnumerable<string> overload, which
                            // applies no id filter when given null. A bare null literal would be
                            // ambiguous with the string overload.
                            IEnumerable<string> providerids = null;
                            DataProviderService.dataProviderSchemas = GetDataProviderSchemas(providerids);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                            // Returns an empty list without caching anything, so the cache stays
                            // null and the next call attempts the load again.
                            return Enumerable.Empty<DataProviderSchema>();
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(DataProviderService.loadDataProviderSchemasMutex);
                    }
                }
            }

            // Deep copies keep the cached schemas and their property lists unchanged by callers.
            return DataProviderService.dataProviderSchemas
                .Select(schema => Clone(schema))
                .ToList();
        }

        public IEnumerable<DataProviderSchema> GetDataProviderSchemas(string type)
        {
            // The type is compared ignoring case, so "SQL" matches a schema whose Type is "sql".
            return GetDataProviderSchemas()
                .Where(schema => string.Equals(schema.Type, type, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Matches the id ignoring case and returns null when no enabled schema has it.
        /// </summary>
        public DataProviderSchema GetDataProviderSchema(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            return
                GetDataProviderSchemas()
                .FirstOrDefault(schema => string.Equals(id, schema.Id, StringComparison.OrdinalIgnoreCase));
        }

        public DataProviderSchema CreateDataProviderSchema(string type, DataProvider provider)
        {
            var schema = _factory.CreateDataProviderSchema(type);
            return CreateDataProviderSchema(schema, provider);
        }

        /// <summary>
        /// Turns every provider property into a read-only STRING property carrying the provider's
        /// value, and replaces any properties the schema already had.
        /// </summary>
        private DataProviderSchema CreateDataProviderSchema(DataProviderSchema schema, DataProvider provider)
        {
            var properties = new List<DataProviderSchemaProperty>();

            foreach (var property in provider.Properties)
            {
                var name = property.Name;
                var uppername = name.ToUpper();
                // The match is on the uppercased name, so "Db_Pwd" becomes "DB_PWD", contains PWD,
                // and is masked.
                var masked = uppername.Contains("PASSWORD") || uppername.Contains("PWD");

                var schemaProperty = new DataProviderSchemaProperty
                {
                    Name = name,
                    Aliases = Enumerable.Empty<string>(),
                    Value = property.Value,
                    Type = "STRING",
                    Masked = masked,
                    ReadOnly = true,
                    Options = Enumerable.Empty<string>()
                };

                properties.Add(schemaProperty);
            }

            schema.Properties = properties;

            return schema;
        }

        /// <summary>
        /// Works on a clone of the schema built for the given type, so neither the passed schema
        /// nor the cache changes.
        /// </summary>
        public DataProviderSchema MergeDataProviderSchema(string type, DataProviderSchema schema, DataProvider provider)
        {
            var other = Clone(type, schema);
            var schemaProperties = new List<DataProviderSchemaProperty>(other.Properties);

            foreach (var schemaProperty in schemaProperties)
            {
                // Read-only properties keep the schema's value. An editable property takes the
                // provider value whose name matches its name or one of its aliases, or becomes
                // null when the provider has none.
                if (!schemaProperty.ReadOnly)
                {
                    var property =
                        provider.Properties
                        .FirstOrDefault(pp => schemaProperty.NameOrAliasEquals(pp.Name));

                    schemaProperty.Value = property != null ? property.Value : null;
                }
            }

            // Provider properties that have a non-empty value but match no schema name or alias
            // are kept as extra read-only optional entries, so their values are not dropped.
            var unsupportedProperties = provider.Properties
                .Where(
                    pp =>
                        !string.IsNullOrEmpty(pp.Value) &&
                            schema.Properties.All(
                                sp => !sp.NameOrAliasEquals(pp.Name)
                            )
                );

            foreach (var property in unsupportedProperties)
            {
                var schemaProperty = new DataProviderSchemaProperty
                {
                    Name = property.Name,
                    Value = property.Value,
                    Type = "STRING",
                    Masked = property.Name.ToUpper().Contains("PASSWORD") || property.Name.ToUpper().Contains("PWD"),
                    ReadOnly = true,
                    Optional = true,
                    Options = Enumerable.Empty<string>()
                };

                schemaProperties.Add(schemaProperty);
            }

            other.Properties = schemaProperties;

            return other;
        }

        /// <summary>
        /// Tries the enabled schemas of the type in cache order and returns a copy of the first
        /// whose TryResolve accepts the provider, or null when none does.
        /// </summary>
        public DataProviderSchema ResolveDataProviderSchema(string type, DataProvider provider)
        {
            var schemas = GetDataProviderSchemas(type);

            foreach (var schema in schemas)
            {
                if (schema.TryResolve(provider))
                {
                    return schema;
                }
            }

            return null;
        }

        public DataProvider ParseConnectionString(string type, string connectionString)
        {
            // A fresh factory schema for the type does the parsing, so this works without the
            // cache.
            var schema = _factory.CreateDataProviderSchema(type);
            return schema.ParseConnectionString(connectionString);
        }

        public void ValidateDataProvider(DataProviderSchema schema, DataProvider provider)
        {
            _validator.Validate(schema, provider);
        }

        /// <summary>
        /// Embedded schemas are loaded first and user schemas then overwrite them by lowercased id.
        /// Disabled schemas are dropped. When ids are given, only schemas whose Id is exactly
        /// contained in them are kept.
        /// </summary>
        public IEnumerable<DataProviderSchema> GetDataProviderSchemas(IEnumerable<string> providerids=null)
        {
            var schemas = new List<DataProviderSchema>();
            // Keys are lowercased, so ids that differ only by case within one source make
            // ToDictionary throw.
            var dict = GetEmbeddedDataProviderSchemas().ToDictionary(x => x.Id.ToLowerInvariant(), x => x);
            var udps = GetUserDataProviderSchemas().ToDictionary(x => x.Id.ToLowerInvariant(), x => x);

            foreach (var kvp in udps)
            {
                // A user schema with id "MySql" replaces an embedded one with id "mysql".
                dict[kvp.Key] = kvp.Value;
            }

            var results = dict.Values.Where(x => x.Enabled);
            if (providerids != null)
            {
                results = results.Where(x => providerids.Contains(x.Id));
            }

            schemas = results.ToList();

            return schemas;
        }

        public IEnumerable<DataProviderSchema> GetEmbeddedDataProviderSchemas()
        {
            var schemas = new List<DataProviderSchema>();

            // Only resources whose names carry the schema prefix and the .xml suffix are read, so
            // the embedded .xsd is skipped.
            var manifestResourceNames = typeof(AdministrationSevice).Assembly.GetManifestResourceNames().Where(
                x => x.StartsWith("Velrania.Server.Core.Resources.DataProviderSchemas")
                        && x.EndsWith(".xml"));

            foreach (var manifestResourceName in manifestResourceNames)
            {
                using (var stream = typeof(DataProviderService).Assembly.GetManifestResourceStream(manifestResourceName))
                {
                    // Embedded schemas are deserialized with no schema set, unlike user files,
                    // which are checked against the XSD.
                    schemas.Add(_serializer.Deserialize(stream, null));
                }
            }

            return schemas;
        }

        public IEnumerable<DataProviderSchema> GetUserDataProviderSchemas()
        {
            if (ProcessUtil.IsRunningInCoreService(_store))
            {
                var providerSchemas = new Dictionary<string, DataProviderSchema>();

                var path = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "dataproviderschemas");

                if (Directory.Exists(path))
                {
                    // Subfolders are searched as well.
                    var files = Directory.EnumerateFiles(path, "*.xml", SearchOption.AllDirectories);

                    if (files.Count() > 0)
                    {
                        var xmlschemaset = GetXmlSchemaSet();

                        // Files are read in path order, so among duplicate ids the file with the
                        // later path wins.
                        foreach (var file in files
                            .OrderBy(x => x))
                        {
                            try
                            {
                                using (var stream = File.OpenRead(file))
                                {
                                    var schema = _serializer.Deserialize(stream, xmlschemaset);

                                    // Ids are compared case-sensitively here, and the later file
                                    // replaces the earlier entry.
                                    if (providerSchemas.ContainsKey(schema.Id))
                                    {
                                        _logger.Warn("Duplicate Data Provider Schema ID in user defined schemas; previous entries will not be used.");
                                    }

                                    providerSchemas[schema.Id] = schema;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A file that fails to open, validate or deserialize is logged and
                                // skipped, and the other files still load.
                                _logger.Error(ex);
                            }
                        }
                    }
                }

                return providerSchemas.Values;
            }

            // get from service
            var client = ApiUtil.GetRestClient(_instance, true);
            // Outside the core service, user schemas are fetched from the administration API.
            var request = new RestRequest("administration/userdataproviderschemas", Method.GET);
            var response = client.Execute(request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                List<DataProviderSchema> schemas = new List<DataProviderSchema>();
                var result = JsonConvert.DeserializeObject<IEnumerable<DataProviderSchema>>(response.Content);
                foreach (var item in result)
                {
                    // Each schema is rebuilt through Clone, so the result is an instance made by
                    // the factory for its own Type.
                    schemas.Add(Clone(item.Type, item));
                }
                return schemas;
            }
            else
            {
                // On any status other than OK the failure is only logged, and an empty list is
                // returned.
                if (response.ErrorException != null)
                    _logger.Error(response.ErrorException);
                else
                    _logger.Error(response.StatusDescription);
            }

            return Enumerable.Empty<DataProviderSchema>();
        }

        public XmlSchemaSet GetXmlSchemaSet()
        {
            var xmlschemaset = new XmlSchemaSet();

            // The reader and the resource stream are disposed once the XSD has been read into the
            // set.
            using (var textReader = new StreamReader(typeof(DataProviderService).Assembly.GetManifestResourceStream("Velrania.Server.Core.Resources.DataProviderSchemas.DataProviderSchema.xsd")))
            {
                xmlschemaset.Add(XmlSchema.Read(textReader, null));
            }

            return xmlschemaset;
        }

        public Stream GetXmlSchemaStream()
        {
            // Returns an open resource stream that the caller owns and must dispose.
            return typeof(DataProviderService).Assembly.GetManifestResourceStream("Velrania.Server.Core.Resources.DataProviderSchemas.DataProviderSchema.xsd");
        }

        private DataProviderSchema Clone(DataProviderSchema schema)
        {
            return Clone(schema.Type, schema);
        }

        /// <summary>
        /// Copies every scalar setting and builds new Aliases and Options lists, so changes to the
        /// clone never reach the source.
        /// </summary>
        private DataProviderSchema Clone(string type, DataProviderSchema schema)
        {
            var properties = new List<DataProviderSchemaProperty>();

            foreach (var property in schema.Properties)
            {
                var cloned = new DataProviderSchemaProperty
                {
                    Name = property.Name,
                    Aliases = new List<string>(property.Aliases),
                    Value = property.Value,
                    Type = property.Type,
                    ReadOnly = property.ReadOnly,
                    Optional = property.Optional,
                    Masked = property.Masked,
                    MaskedForNonOwner = property.MaskedForNonOwner,
                    AllowPathTraversal = property.AllowPathTraversal,
                    StartsWith = property.StartsWith,
                    Pattern = property.Pattern,
                    Options = new List<string>(property.Options)
                };

                properties.Add(cloned);
            }

            // The factory picks the instance for the type argument, while the Type property is
            // copied from the source schema.
            var other = _factory.CreateDataProviderSchema(type);

            other.Id = schema.Id;
            other.Enabled = schema.Enabled;
            other.Name = schema.Name;
            other.Type = schema.Type;
            other.Properties = properties;

            return other;
        }
    }
}
