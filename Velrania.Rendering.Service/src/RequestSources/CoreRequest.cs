/*
 * Receives network messages that carry a binary-serialized InterDomainData, turns each one into a
 * RenderRequest, and then either answers it at once through a NetworkHandler or puts it on the
 * service's request queue. The command field picks the path: "__Manifest" returns a list of the
 * user's dashboards, "__LocalThumbnail" builds the request from a zip archive sent with the
 * message, and an empty command loads the dashboard, its data and its assets from server-side
 * services. All three paths resolve the user from a token through services taken from the
 * service's dependency container. Server lookups on the empty-command path read and write one
 * shared cache, which is created lazily from the first message's data, so InitializeCache has to
 * run before any cache helper. Every failure ends as an Error placed on the InterDomainData and
 * sent back to the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autofac;
using Velrania.Rendering.Common;
using Velrania.Rendering.Service.ResponseHandlers;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Result = Velrania.Server.Indexes.DataItems.Result;
using Ionic.Zip;
using Lidgren.Network;
using NLog;
using GemBox.Spreadsheet;
using System.Data;
using Velrania.Server.Core.Util;

namespace Velrania.Rendering.Service.RequestSources
{
    /// <summary>
    /// One instance is tied to one service. The cache it creates on first use is then shared by
    /// every request it handles after that.
    /// </summary>
    internal class CoreRequest
    {
        #region Fields
        /// <summary>
        /// Stays null until InitializeCache runs. AddToCache and GetFromCache dereference it
        /// without a check, so they depend on that call having happened first.
        /// </summary>
        private Cache cache;
        /// <summary>
        /// 86400 seconds is 24 hours. It is the explicit lifetime for data source lists, asset
        /// lists and asset resource bytes, whose keys all include the dashboard's modified time.
        /// Other entries use cache.DataInterval.
        /// </summary>
        private const int DependentCacheInterval = 86400; // 1 day
        #endregion

        #region Props
        /// <summary>
        /// Gives access to the dependency container, where each lookup opens its own lifetime
        /// scope, and to RequestQueue, which receives the requests that need rendering.
        /// </summary>
        internal VelraniaThumbnailService Service { get; set; }
        #endregion

        #region Creation & Destruction
        internal CoreRequest(VelraniaThumbnailService service)
        {
            Service = service;
        }

        /// <summary>
        /// Only the first call does any work, so the cache is configured from the first message's
        /// data and later messages never reconfigure it. The static CacheConfig.InterDomainData
        /// must be set before CacheFactory.GetCache so the factory can see it.
        /// </summary>
        private void InitializeCache(InterDomainData idd)
        {
            if (cache == null)
            {
                CacheConfig.InterDomainData = idd;
                cache = CacheFactory.GetCache();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Wire format is an Int32 payload length followed by that many bytes holding the
        /// serialized InterDomainData. Any command other than the three handled here matches no
        /// branch and leaves error null, so nothing is enqueued and no reply is sent.
        /// </summary>
        internal void QueueRequest(object o)
        {
            NetIncomingMessage im = (NetIncomingMessage)o;
            RenderRequest r = null;
            Error error = null;
            InterDomainData idd = null;

            try
            {
                // PeekInt32 reads without moving the read position, so the ReadInt32 below gets
                // the same length value again.
                logger.Info("CoreRequest QueueRequest message length {0} from client {1}", im.PeekInt32(), im.SenderConnection.RemoteUniqueIdentifier);
                int payloadLength = im.ReadInt32();
                byte[] payload = im.ReadBytes(payloadLength);
                idd = BinarySerializer.Deserialize<InterDomainData>(payload);
                
                // Runs before dispatch so the empty-command path finds the cache ready.
                // GenerateRequest also calls it, which does nothing when the cache already exists.
                InitializeCache(idd);

                // Manifest is different from the types below in that we just send the manifest back
                // without enqueuing the request.
                if (idd.Command == "__Manifest")
                {
                    // create a request just to carry the manifest info back
                    r = new RenderRequest
                        {
                            IncomingMessage = im,
                            Idd = idd
                        };

                    // The serialized manifest XML replaces idd.Data. The rest of the incoming idd
                    // goes back to the client unchanged.
                    r.Idd.Data = GetManifest(idd);
                    r.ResponseHandler = new NetworkHandler();
                    r.ResponseHandler.HandleResponse(r);
                    return;
                }
                else if (idd.Command == "__LocalThumbnail")
                {
                    // A null result means failure. RequestFromZipStream sets idd.Error only for
                    // token problems, so parse failures fall through to the generic message below.
                    r = RequestFromZipStream(idd);

                    if (r != null)
                    {
                        r.ResponseHandler = new NetworkHandler();
                        r.IncomingMessage = im;
                        // The request is not answered here. Whoever drains the queue later uses
                        // the NetworkHandler set above to reply.
                        this.Service.RequestQueue.Requests.Enqueue(r);
                    }
                    else if (idd.Error != null)
                    {
                        error = idd.Error;
                    }
                    else
                    {
                        error = new Error("CoreRequest could not make a RenderRequest from zip stream.");
                    }
                }
                else if (string.IsNullOrEmpty(idd.Command))
                {
                    // GenerateRequest sets the ResponseHandler itself, which is why this branch
                    // does not assign one.
                    r = GenerateRequest(idd);
                    
                    if (r != null)
                    {
                        r.IncomingMessage = im;

                        // GenerateRequest sets CacheValid only when both the definition and the
                        // data are older than the client's cache date. The request then has no
                        // Definition or Data and is answered at once without rendering.
                        if (idd.CacheValid)
                        {
                            logger.Info("CoreRequest found cache valid for DashboardId {0}", r.Key);
                            r.ResponseHandler.HandleResponse(r);
                        }
                        else
                        {
                            logger.Info("CoreRequest adding RenderRequest to queue for DashboardId {0}", r.Key);
                            this.Service.RequestQueue.Requests.Enqueue(r);
                        }
                    }
                    else if (idd.Error != null)
                    {
                        error = idd.Error;
                    }
                    else
                    {
                        error = new Error("CoreRequest could not make a RenderRequest from socket data.");
                    }
                }
            }
            catch (Exception e)
            {
                // This also catches deserialization failures, in which case idd is still null and
                // gets replaced below.
                error = new Error(e);
            }

            // This is the single error exit for every branch. A new idd is created when
            // deserialization never produced one, so the client still receives a reply that
            // carries the Error.
            if (error != null)
            {
                logger.Info("CoreRequest encountered an error generating request: {0}", error);
                if (idd == null)
                {
                    idd = new InterDomainData();
                }

                idd.Error = error;

                // A fresh request is built because r may be null, or may be a half-built request
                // that should not be reused.
                RenderRequest r2 = new RenderRequest
                                       {
                                           IncomingMessage = im,
                                           Idd = idd,
                                           ResponseHandler = new NetworkHandler()
                                       };

                r2.ResponseHandler.HandleResponse(r2);
            }
        }

        /// <summary>
        /// Builds a request from a zip archive held in the first ImageData entry. Returns null on
        /// any failure, and sets idd.Error (403 Forbidden) only when the token cannot be resolved.
        /// </summary>
        private RenderRequest RequestFromZipStream(InterDomainData idd)
        {
            logger.Info("CoreRequest RequestFromZipStream: {0}", idd.XamlFile);

            // Stays empty when the message has no token, and in that case the empty string is
            // passed to the data service for connected items.
            string userId = string.Empty;

            try
            {
                // This scope exists only for the token lookup and is disposed before the archive
                // is read.
                using (ILifetimeScope lifetimeScope = this.Service.Container.BeginLifetimeScope())
                {
                    if (!string.IsNullOrEmpty(idd.Token))
                    {
                        var tokenService = lifetimeScope.Resolve<IAuthenticationTokenService>();
                        userId = tokenService.ResolveUserId(idd.Token);

                        // An unresolvable token is cleared from idd so it goes back to the client
                        // empty, and the request is rejected as Forbidden.
                        if (string.IsNullOrEmpty(userId))
                        {
                            logger.Info("CoreRequest RequestFromZipStream received expired token on request for guid {0}, removing it", idd.XamlFile);
                            idd.Token = string.Empty;
                            idd.Error = new Error("Unauthorized", (int)System.Net.HttpStatusCode.Forbidden);
                            return null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                logger.Error("CoreRequest RequestFromZipStream could not make a RenderRequest from: {0}", idd.XamlFile);
                // Any exception while resolving the service or the token is also reported as
                // Forbidden rather than as a generic failure.
                idd.Error = new Error("Unauthorized", (int)System.Net.HttpStatusCode.Forbidden);
                return null;
            }

            XDocument definition;
            XDocument sources;
            ExcelFile excelFile = null;

            
            // Collects one dataitem element (guid, name, CSV in CDATA) per table. Local items
            // added first may later be replaced by server items with the same name.
            XElement zipDataXml = new XElement("dataitems");
            // Asset Key maps to a dictionary of resource Key to raw bytes, the same shape that
            // GetAssets returns.
            Dictionary<string, IDictionary<string, byte[]>> assets = new Dictionary<string, IDictionary<string, byte[]>>();

            RenderRequest request = new RenderRequest();
            try
            {
                // Only the first ImageData entry is read.
                using (var zipStream = new MemoryStream(idd.ImageData[0].Data))
                {
                    using (var zipFile = ZipFile.Read(zipStream))
                    {

                        // manifest
                        using (MemoryStream manifestStream = new MemoryStream())
                        {
                            // Both definition.xml and sources.xml are required. If an entry is
                            // missing, extraction fails and the outer catch turns that into a null
                            // return.
                            ZipEntry manifestEntry = zipFile["definition.xml"];
                            manifestEntry.Extract(manifestStream);
                            // Extract leaves the stream positioned at its end, so it is rewound
                            // before XDocument.Load reads it. The same rewind appears after every
                            // Extract below.
                            manifestStream.Position = 0;

                            definition = XDocument.Load(manifestStream);
                        }

                        // sources
                        using (MemoryStream sourcesStream = new MemoryStream())
                        {
                            ZipEntry sourcesEntry = zipFile["sources.xml"];
                            sourcesEntry.Extract(sourcesStream);
                            sourcesStream.Position = 0;

                            sources = XDocument.Load(sourcesStream);
                        }

                        // Check for guid
                        var disconnectedElements = sources.Root.Elements();
                        // True only if every child has a non-empty Guid attribute. It is also true
                        // when there are no children, because All on an empty sequence returns
                        // true.
                        bool hasGuid = disconnectedElements.All(o => !String.IsNullOrEmpty((string) o.Attribute("Guid")));
                
                        // Only the major part of Version is compared. For example "3.1" splits to
                        // "3", which is at least 3 and takes the JSON branch, while "2.5" takes
                        // the workbook branch. A missing Version attribute throws and ends in the
                        // outer catch.
                        string dataitemFormat = definition.Element("VelraniaDashboard").Attribute("Version").Value;
                        if (!string.IsNullOrEmpty(dataitemFormat) && int.Parse(dataitemFormat.Split('.').First()) >= 3)
                        {
                            // In format 3 and above, each table is stored as its own JSON entry
                            // under "data/".
                            var dataSources =
                                zipFile.Where(
                                    x => x.FileName.StartsWith("data/"))
                                    .ToList();

                            foreach (ZipEntry dataSource in dataSources)
                            {
                                string json;
                                using (MemoryStream srcStream = new MemoryStream())
                                {
                                    dataSource.Extract(srcStream);
                                    srcStream.Position = 0;

                                    using (var reader = new StreamReader(srcStream))
                                    {
                                        json = reader.ReadToEnd();
                                    }
                                }
                                var dat = DataUtil.DeserializeFromJson(json);
                                string localDataCsv = DataUtil.SerializeToCsv(dat);
                                // Tables are matched to sources elements by comparing the
                                // DataTable's TableName with the element's Name attribute. Tables
                                // with no match are dropped. A matched element without a Guid
                                // attribute throws and ends in the outer catch.
                                var guidOwner = disconnectedElements.FirstOrDefault(o => o.Attribute("Name").Value == dat.TableName);
                                if (guidOwner != null)
                                {
                            
                                    var dataitem = new XElement("dataitem");
                                    dataitem.Add(
                                        new XAttribute("guid", guidOwner.Attribute("Guid").Value),
                                        new XAttribute("name", dat.TableName),
                                        new XCData(localDataCsv));

                                    zipDataXml.Add(dataitem); 
                                }
                            }
                        }
                        else
                        {
                            // Older formats keep every table as a worksheet in one data.xlsx
                            // entry. Each sources child points to its worksheet through
                            // WorksheetIndex.
                            using (var ms = new MemoryStream())
                            {
                                try
                                {
                                    // excel
                                    if (zipFile.Entries.Any(x => x.FileName == "data.xlsx"))
                                    {
                                        ZipEntry excelEntry = zipFile["data.xlsx"];
                                        excelEntry.Extract(ms);
                                        ms.Position = 0;

                                        excelFile = new ExcelFile();
                                        excelFile.LoadXlsx(ms, XlsxOptions.None);

                                        // process disconnected data
                                        var elements = sources.Root.Elements();
                                        // Every child of the sources root is treated as a
                                        // worksheet reference, connected elements included.
                                        foreach (XElement element in elements)
                                        {
                                            var dataitem = new XElement("dataitem");
                                            // WorksheetIndex is used directly as a position in
                                            // Worksheets. An index past the end throws and ends in
                                            // the catch below.
                                            int index = int.Parse(element.Attribute("WorksheetIndex").Value);
                                            var excelWorksheet = excelFile.Worksheets[index];

                                            // Without Guid attributes on every element, the
                                            // element's text is used as the data item guid. For
                                            // example, <Disconnected
                                            // WorksheetIndex="0">abc</Disconnected> gives guid
                                            // "abc".
                                            string dataItemGuid = hasGuid ? element.Attribute("Guid").Value : element.Value;
                                            string dataItemName = excelWorksheet.Name;
                                            string dataItemData = DataUtil.SerializeToCsv(GetDataTable(excelWorksheet));

                                            // An empty CSV is only logged. The item is still added
                                            // with empty CDATA.
                                            if (dataItemData == "")
                                            {
                                                logger.Debug("FileSource Disconnected item {0} has empty or non parsable data -> csv.");
                                            }

                                            dataitem.Add(
                                                new XAttribute("guid", dataItemGuid),
                                                new XAttribute("name", dataItemName),
                                                new XCData(dataItemData));

                                            zipDataXml.Add(dataitem);
                                        }
                                    }
                                    else
                                    {
                                        logger.Info("FileSource No data excel file.");

                                        excelFile = null;
                                    }
                                }
                                catch (Exception e)
                                {
                                    logger.Info(e.Message);
                                    excelFile = null;
                                }
                            }
                        }
                        
                        // Process the connected data
                        if (sources.Root.Elements().Any(x => x.Name.LocalName != "Disconnected"))
                        {
                            string[] connectedDataItemGuids = null;

                            var connectedSourceElements = Enumerable.Empty<XElement>();
                            var newDataSourcesElements = Enumerable.Empty<XElement>();

                            var filteredSourceElements = sources.Root.Elements().Where(x => x.Name.LocalName != "Disconnected");

                            var datasourceItems = filteredSourceElements.Where(x => !string.IsNullOrEmpty((string)x.Attribute("Guid")));

                            // When at least one connected element has a Guid attribute, elements
                            // with Parameter children become parameterized data sources and the
                            // rest become connected data items.
                            if (datasourceItems.Count() != 0)
                            {
                                // items with parameters are data sources, the rest are connected data items
                                newDataSourcesElements = filteredSourceElements.Where(o => o.Elements("Parameter").Count() != 0).ToList();

                                connectedSourceElements = filteredSourceElements.Where(o => o.Elements("Parameter").Count() == 0).ToList();

                                connectedDataItemGuids = connectedSourceElements.Select(o => (string)o.Attribute("Guid")).ToArray();

                                // Parameterized elements are passed on unchanged. The renderer
                                // receives them as DataSources instead of as fetched data.
                                request.DataSources = new XElement("DataSources", newDataSourcesElements);
                            }
                            // without guid attributes, the element values hold the data item guids
                            if (connectedDataItemGuids == null)
                            {
                                connectedSourceElements = filteredSourceElements.Select(o => new XElement(o.Name.LocalName, new XAttribute("Guid", o.Value), new XAttribute("Name", o.Attribute("Name").Value)));
                                connectedDataItemGuids = filteredSourceElements.Where(dsg => !string.IsNullOrEmpty(dsg.Value)).Select(dsg => dsg.Value).ToArray();
                            }

                            using (var dataServiceContainer = this.Service.Container.BeginLifetimeScope())
                            {
                                var dataService = dataServiceContainer.Resolve<IDataService>();

                                // Duplicates are removed before the query, and all items are
                                // fetched in one call. If the result is not a Result[], dataquery
                                // is null and the lookups below throw, which ends in the outer
                                // catch.
                                var dataquery = dataService.GetData(userId, connectedDataItemGuids.Distinct().ToArray(), null) as Result[];

                                // This projection is lazy and runs only when ToArray is called
                                // below.
                                var serverData = connectedSourceElements.Select(o =>
                                {
                                    string itemGuid = o.Attribute("Guid").Value;
                                    var dataItem = dataquery.Where(p => p.Guid == itemGuid).FirstOrDefault();

                                    // A guid the service did not return gives an item with empty
                                    // CDATA. The sources Name attribute wins, and the server's
                                    // name is used only when that attribute is empty.
                                    string dataItemData = dataItem != null ? dataItem.Data : string.Empty;
                                    string dataItemName = o.Attribute("Name").Value;
                                    if (string.IsNullOrEmpty(dataItemName))
                                    {
                                        dataItemName = dataItem != null ? dataItem.Name : string.Empty;
                                    }

                                    return new XElement("dataitem",
                                                                new XAttribute("guid", itemGuid),
                                                                new XAttribute("name", dataItemName),
                                                                new XCData(dataItemData));
                                });

                                // Server data overrides the archive. For example, if data.xlsx
                                // produced an item named "Sales" and the server also returns
                                // "Sales", the local item is removed and the server one is added
                                // in its place.
                                foreach (var dataitem in serverData.ToArray())
                                {
                                    var similarItemsFromZip = zipDataXml.Elements().Where(o => o.Attribute("name").Value == dataitem.Attribute("name").Value).ToArray();
                                    foreach (var itemFromZip in similarItemsFromZip)
                                    {
                                        itemFromZip.Remove();
                                    }

                                    zipDataXml.Add(dataitem);
                                }
                            }
                        }

                        // Process the assets
                        if (zipFile.ContainsEntry("assets.xml"))
                        {
                            XDocument assetsDoc = null;
                            using (MemoryStream assetsStream = new MemoryStream())
                            {
                                ZipEntry assetsEntry = zipFile["assets.xml"];
                                assetsEntry.Extract(assetsStream);
                                assetsStream.Position = 0;

                                assetsDoc = XDocument.Load(assetsStream);
                            }

                            if (assetsDoc != null)
                            {
                                // Elements are matched by LocalName, so namespace prefixes on
                                // Asset and Resource do not matter.
                                var assetsElements = assetsDoc.Descendants().Where(ad => ad.Name != null && ad.Name.LocalName == "Asset").ToList();

                                foreach (var assetsElement in assetsElements)
                                {
                                    var resources = new Dictionary<string, byte[]>();

                                    var assetKey = assetsElement.Attribute("Key").Value;
                                    // If two assets share a Key, the later one replaces the
                                    // earlier one's resource dictionary.
                                    assets[assetKey] = resources;
                                    var resourcesElements = assetsElement.Descendants().Where(a => a.Name != null && a.Name.LocalName == "Resource").ToList();
                                    foreach (var resourcesElement in resourcesElements)
                                    {
                                        string resourceGuid = resourcesElement.Attribute("Key").Value;
                                        string resourceFullPath = resourcesElement.Value;

                                        using (MemoryStream resourceStream = new MemoryStream())
                                        {
                                            // Resource entries are looked up under a "resources\"
                                            // prefix written with a backslash, so archive entry
                                            // names must use that exact form.
                                            ZipEntry resourceEntry = zipFile["resources\\" + resourceFullPath];
                                            resourceEntry.Extract(resourceStream);
                                            resourceStream.Position = 0;

                                            using (var resourceReader = new BinaryReader(resourceStream))
                                            {
                                                try
                                                {
                                                    // Reading by Length covers the normal case. If that
                                                    // throws, the fallback copies the stream's contents
                                                    // into a new buffer instead.
                                                    resources[resourceGuid] = resourceReader.ReadBytes((int)resourceStream.Length);
                                                }
                                                catch
                                                {
                                                    using (var ms = new MemoryStream())
                                                    {
                                                        resourceStream.CopyTo(ms);
                                                        resources[resourceGuid] = ms.ToArray();
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

                // The key and title come from the definition's DashboardTitle element, and a
                // missing element throws into the catch below.
                request.Definition = definition.Root;
                request.Key = definition.Root.Element("DashboardTitle").Value;
                // The request carries a generated thumbnail idd, not the incoming one. The
                // incoming idd is used only for its XamlFile value.
                request.Idd = ThumbnailUtils.CreateMockIddForThumbnail("__LocalThumbnail", idd.XamlFile);
                request.Guid = idd.XamlFile;
                request.Assets = assets;
                request.Data = zipDataXml;
                // Archives without parameterized sources still get an empty DataSources element,
                // so the request never carries null here.
                if (request.DataSources == null)
                {
                    request.DataSources = new XElement("DataSources");
                }
            }
            catch (Exception e)
            {
                logger.Error("FileSource could not make a ThumbnailRequest from: {0} Exception: {1}", idd.XamlFile, e);
                return null;
            }

            // CoreObject is set only on success, so failed attempts return null without any
            // reference to this instance.
            request.CoreObject = this;
            return request;
        }

        /// <summary>
        /// Rewinds the stream before loading it as xlsx, so the stream must be seekable.
        /// </summary>
        public static ExcelFile ParseExcelFile(Stream stream)
        {
            stream.Position = 0;

            return ExcelFile.Load(stream, GemBox.Spreadsheet.LoadOptions.XlsxDefault);
        }

        /// <summary>
        /// Only the worksheet's used cell range is converted. Cells outside that range are ignored.
        /// </summary>
        public static DataTable GetDataTable(ExcelWorksheet worksheet)
        {
            var range = worksheet.GetUsedCellRange();
            return worksheet.CreateDataTable(range, ColumnTypeResolution.AutoPreferStringCurrentCulture, ExtractDataOptions.None, true);
        }

        /// <summary>
        /// Returns the XmlSerializer form of a DashboardManifest holding one item per Dashboard
        /// element, with Id taken from the Guid attribute and Title from the Name element. An empty
        /// token is replaced with a guest token and stored on idd, so the reply carries it back.
        /// </summary>
        private string GetManifest(InterDomainData idd)
        {
            using (ILifetimeScope lifetimeScope = this.Service.Container.BeginLifetimeScope())
            {
                var tokenService = lifetimeScope.Resolve<IAuthenticationTokenService>();
                var dashboardManifest = new DashboardManifest();

                if (string.IsNullOrEmpty(idd.Token))
                {
                    logger.Info("CoreRequest received empty token on request for manifest, using guest");
                    idd.Token = tokenService.Generate("guest");
                }

                // If guest token generation also gave an empty string, the manifest is still
                // serialized, but with no dashboards.
                if (string.IsNullOrEmpty(idd.Token))
                {
                    logger.Error("CoreRequest has empty token on request for manifest");
                }
                else
                {
                    var userId = tokenService.ResolveUserId(idd.Token);
                    logger.Info("CoreRequest got user: {0}", userId);

                    var dashboardManifestService = lifetimeScope.Resolve<IDashboardManifestService>();
                    logger.Info("CoreRequest got DashboardManifestService: {0} ", dashboardManifestService.GetType().ToString());

                    if (dashboardManifestService != null)
                    {
                        // Failures from manifest generation are swallowed. Dashboards added before
                        // an exception stay in the list.
                        try
                        {
                            var manifest = dashboardManifestService.Generate(userId);

                            foreach (var dashboard in manifest.Descendants("Dashboard"))
                            {
                                var dashItem = new DashboardItem()
                                               {
                                                   Id = dashboard.Attribute("Guid").Value,
                                                   Title = dashboard.Element("Name").Value
                                               };

                                dashboardManifest.Dashboards.Add(dashItem);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                var sw = new System.IO.StringWriter();
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(DashboardManifest));
                xs.Serialize(sw, dashboardManifest);

                return sw.ToString();
            }
        }

        /// <summary>
        /// Main server-backed path. It resolves the user, loads the dashboard, decides whether the
        /// client's cached render is still current and, if not, collects data and assets. It
        /// returns null with a Forbidden error when there is no user, and null without an error
        /// when the dashboard cannot be loaded, in which case the caller reports a generic error.
        /// </summary>
        internal RenderRequest GenerateRequest(InterDomainData idd)
        {
            try
            {
                logger.Info("CoreRequest GenerateRequest");
                InitializeCache(idd);

                string dashboardGuid = idd.XamlFile;
                var request = new RenderRequest
                {
                    Guid = dashboardGuid,
                    Idd = idd,
                    CoreObject = this,
                    ResponseHandler = new NetworkHandler()
                };

                using (var lifetimeScope = this.Service.Container.BeginLifetimeScope())
                {
                    // resolve the user id from the token
                    var tokenService = lifetimeScope.Resolve<IAuthenticationTokenService>();
                    // Passing true means a message with no token is served as the guest user.
                    string userId = GetUserId(tokenService, idd, true);
                    if (string.IsNullOrEmpty(userId))
                    {
                        idd.Error = new Error("Unauthorized", (int)System.Net.HttpStatusCode.Forbidden);
                        return null;
                    }

                    // check dashboard status
                    var dashboardService = lifetimeScope.Resolve<IDashboardService>();

                    var dashboard = GetDashboard(dashboardService, userId, dashboardGuid);
                    if (dashboard == null || string.IsNullOrEmpty(dashboard.Definition))
                    {
                        logger.Error("CoreRequest received null definition from server for guid {0}", dashboardGuid);
                        return null;
                    }
                
                    bool isCacheValidForDashboard;
                    // The definition counts as cached only when the client sent a CacheDate and
                    // the dashboard was modified strictly before it. For example, a dashboard
                    // modified one hour before CacheDate is valid, while one modified at exactly
                    // CacheDate is not.
                    if (idd.CacheDate != DateTime.MinValue && dashboard.Modified < idd.CacheDate)
                    {
                        logger.Info("CoreRequest found cache VALID for DEFINITION of {0}[{1}] cached on [{2}]", dashboardGuid, dashboard.Modified.ToString(), idd.CacheDate.ToString());
                        isCacheValidForDashboard = true;
                    }
                    else
                    {
                        logger.Info("CoreRequest found cache INVALID for DEFINITION of {0}[{1}] cached on [{2}]", dashboardGuid, dashboard.Modified.ToString(), idd.CacheDate.ToString());
                        isCacheValidForDashboard = false;
                    }

                    var dataService = lifetimeScope.Resolve<IDataService>();
                    bool canUseCachedData;
                    DateTime dataLastModified;
                    bool isDataPersonalized;
                    XElement dataElements;
                    XElement datasourceElements;
                    // The definition result is passed as checkCanUseCachedData, so data freshness
                    // is checked only when the definition itself is still valid.
                    GetData(dashboardService, dataService, userId, dashboardGuid, dashboard.Modified, idd.CacheDate, isCacheValidForDashboard, out canUseCachedData, out dataLastModified, out isDataPersonalized, out dataElements, out datasourceElements);
                    if (canUseCachedData && isCacheValidForDashboard != false)
                    {
                        logger.Info("CoreRequest found cache VALID for DATA of {0}", dashboardGuid);
                        // On a hit the request is returned without Definition, Data or Assets, and
                        // the caller replies at once.
                        idd.CacheValid = true;
                    }
                    else
                    {
                        logger.Info("CoreRequest found cache INVALID for DATA of {0}", dashboardGuid);
                        // Both modification dates go back on idd so they travel with the reply,
                        // alongside the rebuilt content.
                        idd.CachedDataDate = dataLastModified;
                        idd.CachedDefinitionDate = dashboard.Modified;
                        request.Definition = XElement.Parse(dashboard.Definition);
                        request.Key = request.Definition.Element("DashboardTitle").Value;
                        request.Data = dataElements;
                        request.DataSources = datasourceElements;
                        request.IsDataPersonalized = isDataPersonalized;

                        var assetService = lifetimeScope.Resolve<IAssetService>();
                        // Assets are loaded only on a cache miss, because a cache hit sends no
                        // content.
                        request.Assets = GetAssets(assetService, userId, dashboardGuid, dashboard.Modified);
                    }
                }

                return request;
            }
            catch (Exception e)
            {
                logger.Error("CoreRequest Could not query server\n: Exception:\n{0}", e.ToString());
                return null;
            }
        }

        #region Private Methods
        /// <summary>
        /// Resolves a token to a user id, caching the result under a key built from the token. It
        /// returns null, and clears idd.Token, when the token is empty or cannot be resolved.
        /// </summary>
        private string GetUserId(IAuthenticationTokenService tokenService, InterDomainData idd, bool defaultToGuest = false)
        {
            
            // default to Guest if the token is empty
            if (string.IsNullOrEmpty(idd.Token))
            {
                if (defaultToGuest)
                {
                    logger.Info("CoreRequest received empty token on request for guid {0}, using guest", idd.XamlFile);
                    idd.Token = tokenService.Generate("guest");
                }
            }

            if (string.IsNullOrEmpty(idd.Token))
            {
                logger.Error("CoreRequest has empty token on request for dashboard {0}", idd.XamlFile);
                return null;
            }

            // The key depends only on the token, so every request with the same token gets the
            // cached user id until the entry expires after DataInterval.
            string key = Cache.CreateKey("usertoken", "", idd.Token);
            var userId = GetFromCache<string>(key);
            if (string.IsNullOrEmpty(userId))
            {
                userId = tokenService.ResolveUserId(idd.Token);
                if (string.IsNullOrEmpty(userId))
                {
                    logger.Info("CoreRequest received expired token on request for guid {0}, removing it", idd.XamlFile);
                    idd.Token = string.Empty;
                    return null;
                }

                AddToCache(key, userId);
            }
            return userId;
        }
                
        /// <summary>
        /// Uses two cache levels. A per-user bool? records whether this user can get the dashboard,
        /// and a shared entry holds the dashboard itself for all users. When the per-user flag is
        /// false, null is returned without contacting the server. When the flag is missing, the
        /// server result decides it.
        /// </summary>
        private DashboardCacheItem GetDashboard(IDashboardService dashboardService, string userId, string dashboardGuid)
        {
            string userDashboardKey = Cache.CreateKey("dashboard", "", userId, dashboardGuid);
            string globalDashboardKey = Cache.CreateKey("dashboard", "", dashboardGuid);

            DashboardCacheItem dashboard = null;

            var exists = GetFromCache<bool?>(userDashboardKey);
            if (!exists.HasValue || exists.Value)
            {
                // check the cached dashboard
                dashboard = GetFromCache<DashboardCacheItem>(globalDashboardKey);

                // if the cached dashboard does not exist, go the the server now
                if (dashboard == null)
                {
                    // The requested guid is resolved before loading, but both cache keys use the
                    // requested guid, not the resolved one.
                    string resolvedGuid = dashboardService.ResolveGuid(userId, dashboardGuid);
                    var loadedDashboard = dashboardService.Load(userId, resolvedGuid) as DashboardDto;
                    if (loadedDashboard != null)
                    {
                        // if def str is not empty use that, otherwise there is nothing to render
                        string definition = loadedDashboard.DefinitionString;
                        // An empty definition returns before anything is cached, including the
                        // per-user flag, so the next request asks the server again.
                        if (string.IsNullOrEmpty(definition))
                        {
                            return null;
                        }

                        dashboard = new DashboardCacheItem
                        {
                            Modified = loadedDashboard.Modified,
                            Definition = definition
                        };

                        // cache the dashboard for all users
                        AddToCache(globalDashboardKey, dashboard);
                    }
                }

                // cache fact of dashboard existence for this user
                if (!exists.HasValue)
                {
                    // The per-user flag is written only the first time. A later false here means
                    // the load returned nothing usable.
                    AddToCache(userDashboardKey, dashboard != null);
                }
            }
            
            return dashboard;
        }

        /// <summary>
        /// lastModified defaults to DateTime.MaxValue, meaning unknown, which can never be earlier
        /// than a cache date. The data source list is cached under a key that includes the
        /// dashboard's modified time, so a changed dashboard uses a new key.
        /// </summary>
        private void GetData(IDashboardService dashboardService, IDataService dataService, string userId, string dashboardGuid, DateTime dashboardModified, DateTime cacheDate, bool checkCanUseCachedData, out bool canUseCachedData, out DateTime lastModified, out bool isDataPersonalized, out XElement staticSources, out XElement parameterizedSources)
        {
            canUseCachedData = false;
            isDataPersonalized = false;
            lastModified = DateTime.MaxValue;

            staticSources = new XElement("dataitems");
            parameterizedSources = new XElement("datasources");

            // get data sources (all)

            string dataSourcesKey = Cache.CreateKey("datasources", "", dashboardGuid, dashboardModified);

            var dataSources = GetFromCache<IEnumerable<DataSourceItemDto>>(dataSourcesKey);
            if (dataSources == null)
            {
                dataSources = dashboardService.GetDataSources2(userId, dashboardGuid) as IEnumerable<DataSourceItemDto>;
                // An empty sequence is stored when the service returns nothing. On this call
                // dataSources is still null, so every output keeps its default. Later calls read
                // the empty sequence from the cache and also find no items.
                AddToCache(dataSourcesKey, dataSources ?? Enumerable.Empty<DataSourceItemDto>(), TimeSpan.FromSeconds(DependentCacheInterval));
            }

            if (dataSources != null)
            {
                // is the data personalized?
                isDataPersonalized = dataSources.Any(o => o.IsPersonalized);

                // any parameterized data gets bundled into 1 set of xml
                var parameterizedSourcesElement = dataSources
                    .Where(o => o.Parameters != null && o.Parameters.Count() > 0)
                    .Select(o =>
                        new XElement(
                            (XName)o.Type, // ds element name
                            new object[] {
                                new XAttribute("Guid", o.Guid),
                                new XAttribute("Name", o.Name)
                                    }
                            .Union(o.Parameters.Select(p =>
                                new XElement("Parameter",
                                    new XAttribute("Name", p.Name),
                                    new XAttribute("Type", p.Type),
                                    new XAttribute("Default", p.Value)
                                )
                            ))
                        )
                    ).ToList();

                if (parameterizedSourcesElement.Count() > 0)
                {
                    parameterizedSources.Add(parameterizedSourcesElement);
                    // Any parameterized source turns off cached-data reuse for this call.
                    checkCanUseCachedData = false;
                }

                // get connected and disconnected local data items
                var staticDataSources = dataSources.Where(o => o.Parameters == null || o.Parameters.Count() == 0).ToList();
                // Sorting the guids means the same set of data items is always passed to the
                // timestamp query in the same order.
                string[] dataItemGuids = staticDataSources.Select(o => o.Guid).OrderBy(o => o).ToArray();

                // query only if there is static data
                object dataQueryResult = null;
                if (dataItemGuids.Length > 0)
                {
                    // last modified time on the data items
                    dataQueryResult = dataService.GetDataModifiedTimestamp(userId, dataItemGuids, dashboardGuid);
                }

                // Any result that is not a DateTime, including null when there are no static
                // guids, leaves lastModified at MaxValue.
                lastModified = dataQueryResult is DateTime ? (DateTime)dataQueryResult : DateTime.MaxValue;

                if (checkCanUseCachedData)
                {
                    // Cached data can be reused when the data changed before the client's cache
                    // date, or when there are no static items at all, even though lastModified is
                    // then MaxValue. The early return leaves staticSources empty.
                    if (lastModified < cacheDate || dataItemGuids.Length == 0)
                    {
                        canUseCachedData = true;
                        return;
                    }
                }

                // GetDataItem never leaves dataItem null, so every static source contributes
                // exactly one element.
                foreach (var staticDataSource in staticDataSources)
                {
                    XElement dataItem;
                    GetDataItem(dataService, userId, dashboardGuid, staticDataSource.Guid, staticDataSource.Name, staticDataSource.Type, staticDataSource.IsPersonalized, out dataItem);
                    if (dataItem != null)
                    {
                        staticSources.Add(dataItem);
                    }
                }
            }
        }

        /// <summary>
        /// The per-user flag key includes user, dashboard and item. The shared key includes the
        /// user only for personalized items, and the dashboard only for items whose Type is
        /// "disconnected" in any letter case. For example, a non-personalized connected item shares
        /// one entry across all users and dashboards. The entry is stored as an XML string and
        /// parsed back on a hit.
        /// </summary>
        private void GetDataItem(IDataService dataService, string userId, string dashboardGuid, string dataItemGuid, string dataItemName, string dataItemType, bool isPersonalized, out XElement dataItem)
        {
            dataItem = null;

            string userDataItemKey = Cache.CreateKey("dataitem", "", userId, dashboardGuid, dataItemGuid);
            string globalDataItemKey = Cache.CreateKey("dataitem", "", isPersonalized ? userId : string.Empty, dataItemType.ToLower() == "disconnected" ? dashboardGuid : string.Empty, dataItemGuid);
            
            string dataItemXml = null;

            var exists = GetFromCache<bool?>(userDataItemKey);
            if (!exists.HasValue || exists.Value)
            {
                // is data item cached for all users?
                dataItemXml = GetFromCache<string>(globalDataItemKey);

                // if the global item does not exist, check the server
                if (string.IsNullOrEmpty(dataItemXml))
                {
                    // Server data arrives as JSON, is converted to a DataTable, and is stored as
                    // CSV, matching the format of the archive path.
                    var dataQueryResult = dataService.GetData(userId, new string[] { dataItemGuid }, dashboardGuid) as Result[];
                    if (dataQueryResult != null)
                    {
                        var result = dataQueryResult.FirstOrDefault();
                        if (result != null)
                        {
                            DataTable localTable = DataUtil.DeserializeFromJson(result.Data);
                            string localCSV = DataUtil.SerializeToCsv(localTable);

                            dataItem = new XElement("dataitem",
                                new XAttribute("guid", dataItemGuid),
                                new XAttribute("name", !string.IsNullOrEmpty(dataItemName) ? dataItemName : result.Name),
                                new XCData(localCSV)
                            );

                            dataItemXml = dataItem.ToString();
                            AddToCache(globalDataItemKey, dataItemXml);
                        }
                    }
                }
                else
                {
                    dataItem = XElement.Parse(dataItemXml);
                }

                if (!exists.HasValue)
                {
                    // A false flag makes later calls for this user skip both the cache and the
                    // server, so they get the empty default element below.
                    AddToCache(userDataItemKey, dataItemXml != null);
                }
            }
            
            // default the data item to be an empty element
            if (dataItem == null)
            {
                dataItem = new XElement("dataitem",
                    new XAttribute("guid", dataItemGuid),
                    new XAttribute("name", dataItemName),
                    new XCData(string.Empty)
                );
            }
        }
        /// <summary>
        /// Returns asset name mapped to a dictionary of resource name to bytes. Both the asset list
        /// and each resource's bytes are cached for a day, under keys that include the dashboard's
        /// modified time. Style assets pass the override flag, so their bytes are cached whenever
        /// the cache is enabled, even when data caching is off.
        /// </summary>
        private IDictionary<string, IDictionary<string, byte[]>> GetAssets(IAssetService assetService, string userId, string dashboardGuid, DateTime dashboardModified)
        {
            var assets = new Dictionary<string, IDictionary<string, byte[]>>();

            string dashboardAssetsKey = Cache.CreateKey("dashboardassets", "", dashboardGuid, dashboardModified);
            var results = GetFromCache<IEnumerable<AssetDto>>(dashboardAssetsKey);
            if (results == null)
            {
                results = assetService.LoadForDashboard(userId, dashboardGuid) as IEnumerable<AssetDto>;
                AddToCache(dashboardAssetsKey, results ?? Enumerable.Empty<AssetDto>(), TimeSpan.FromSeconds(DependentCacheInterval));
            }

            if (results != null)
            {
                // assets
                foreach (AssetDto asset in results)
                {
                    var resources = new Dictionary<string, byte[]>();

                    string assetKey = asset.Name;
                    assets[assetKey] = resources;

                    bool isStyleAsset = assetKey.Equals("Style", StringComparison.OrdinalIgnoreCase);

                    // resources
                    foreach (Velrania.Server.Core.Assets.AssetInfo resourceInfo in asset.Infos)
                    {
                        string resourceInfoKey = resourceInfo.Name;
                        string resourceCacheKey = Cache.CreateKey("dashboardassetitem", "", dashboardGuid, dashboardModified, assetKey, resourceInfoKey);

                        var resourceBuff = GetFromCache<byte[]>(resourceCacheKey, isStyleAsset);
                        if (resourceBuff == null)
                        {
                            // The service returns a stream factory rather than bytes. A result of
                            // another type skips the resource, and it is then left out of the
                            // dictionary.
                            var streamProvider = assetService.GetAssetItem(userId, asset.Id, resourceInfoKey) as Func<Stream>;
                            if (streamProvider != null)
                            {
                                Stream resourceStream = streamProvider();
                                using (var resourceReader = new BinaryReader(resourceStream))
                                {
                                    try
                                    {
                                        // Length throws on streams that do not support seeking,
                                        // and the fallback then copies the stream's contents into
                                        // a new buffer instead.
                                        resourceBuff = resourceReader.ReadBytes((int)resourceStream.Length);
                                    }
                                    catch
                                    {
                                        using (var ms = new MemoryStream())
                                        {
                                            resourceStream.CopyTo(ms);
                                            resourceBuff = ms.ToArray();
                                        }
                                    }
                                }
                                // Only freshly fetched bytes are written. Bytes read from the
                                // cache are not written back.
                                AddToCache(resourceCacheKey, resourceBuff, TimeSpan.FromSeconds(DependentCacheInterval), isStyleAsset);
                            }
                        }

                        if (resourceBuff != null)
                        {
                            resources[resourceInfoKey] = resourceBuff;
                        }
                    }
                }
            }

            return assets;
        }
        #endregion
        #endregion

        #region Cache
        /// <summary>
        /// Uses the cache's default DataInterval and no override, so the entry is written only when
        /// data caching is enabled.
        /// </summary>
        private bool AddToCache(string key, object data)
        {
            return AddToCache(key, data, cache.DataInterval);
        }

        /// <summary>
        /// The write happens when data caching is enabled, or when the cache is enabled and the
        /// override is set. Returns true even when the write is skipped, and false only when the
        /// cache throws, so cache failures never interrupt a request.
        /// </summary>
        private bool AddToCache(string key, object data, TimeSpan cacheInterval, bool overrideEnabled = false)
        {
            try
            {
                if (this.cache.IsDataEnabled || (this.cache.IsEnabled && overrideEnabled))
                {
                    cache.Add(key, data, cacheInterval);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Warn(string.Format("CoreRequest failed to write item with key '{0}' to cache.", key), e);
                return false;
            }
        }

        /// <summary>
        /// Reads under the same condition as AddToCache writes. Disabled caching or a read error
        /// gives default(T), which callers treat as a miss. For bool? that is null, meaning "not
        /// yet known" rather than false.
        /// </summary>
        private T GetFromCache<T>(string key, bool overrideEnabled = false)
        {
            try
            {
                return (!cache.IsDataEnabled && !(cache.IsEnabled && overrideEnabled)) ? default(T) : cache.Get<T>(key);
            }
            catch (Exception e)
            {
                logger.Warn(string.Format("CoreRequest failed to read item with key '{0}' from cache.", key), e);
                return default(T);
            }
        }
        #endregion

        #region Inner Types
        /// <summary>
        /// Marked Serializable because it is stored in the cache. Modified drives the definition
        /// freshness check, and Definition holds the dashboard XML as text.
        /// </summary>
        [Serializable]
        private class DashboardCacheItem
        {
            public DateTime Modified { get; set; }
            public string Definition { get; set; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Static, so every CoreRequest instance logs through the same "Service" logger.
        /// </summary>
        internal static Logger logger = LogManager.GetLogger("Service");
        #endregion
    }
}
