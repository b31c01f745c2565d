/*
 * Polls a RavenDB document store for dashboards that need thumbnails and turns each into a queued
 * render request. A single instance, reachable only through Instance, runs a loop that every two
 * seconds queries the thumbnail-status index. It patches each matching dashboard to clear its
 * request flag and register its thumbnail attachments for cascade delete. It then builds a mock
 * request carrying an admin token and enqueues it on the service's RequestQueue, with a
 * ServerHandler to store the result. Stop signals a wait handle so the loop ends without waiting
 * out the poll interval.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using Autofac;
using NLog;
using Raven.Client;
using Raven.Client.Document;
using Raven.Abstractions.Data;
using Velrania.Server.Core.Indexes;
using Velrania.Server.Core.Interfaces;
using Velrania.Rendering.Service.ResponseHandlers;


namespace Velrania.Rendering.Service.RequestSources
{
    /// <summary>
    /// Connect to a RavenDB backend to discover work to do.
    /// </summary>
    public class ServerSource : IRequestSource
    {
        private static Logger logger = LogManager.GetLogger("Service");

        private const int StopCheckWaitTimeout = 250;

        /// <summary>
        /// Shared with ServerHandler, which writes attachments through the same store. If it is
        /// still null when a poll starts, the loop logs an error and ends.
        /// </summary>
        internal static IDocumentStore Document;

        private Thread serverThread;

        private bool isInitialized = false;
        private bool isRunning = false;

        /// <summary>
        /// Created by the loop thread; Stop sets it to end the two second wait at once.
        /// </summary>
        private ManualResetEvent waitHandle;

        private ServerSource()
        {
        }

        /// <summary>
        /// Gets the only instance of this class.
        /// </summary>
        private static ServerSource instance;
        public static ServerSource Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ServerSource();
                }
                return instance;
            }
        }

        public VelraniaThumbnailService Service
        {
            get;
            set;
        }

        private void QueueRequests(object state)
        {
            Service = (VelraniaThumbnailService)state;
            // Requests go straight into the queue that RequestQueue's thread pumps, so this thread
            // only adds work.
            ConcurrentQueue<RenderRequest> requests = Service.RequestQueue.Requests;
            
            waitHandle = new ManualResetEvent(false);

            while (isRunning == true)
            {
                try
                {
                    // Returns true only when Stop has set the handle; a timeout after two seconds
                    // means it is time to poll.
                    bool exit = waitHandle.WaitOne(TimeSpan.FromSeconds(2));
                    if (exit)
                    {
                        break;
                    }

                    if (Document == null)
                    {
                        logger.Error("ServerSource DOCUMENT NULL - Server connection invalid.");
                        break;
                    }

                    using (IDocumentSession session = Document.OpenSession())
                    {
                        if (session != null)
                        {
                            try
                            {
                                // WaitForNonStaleResultsAsOfNow makes the query wait until the
                                // index reflects writes made before the query started.
                                var results =
                                    (from result in session.Query<DashboardsByThumbnailStatus.Result, Velrania.Server.Core.Indexes.DashboardsByThumbnailStatus>()
                                        .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                                        .ToList()
                                    select new RenderRequest(){ Guid=result.DashboardGuid, Key=result.DashboardId }).ToList();


                                // Each dashboard document is patched before its request is queued.
                                // The patch sets ThumbnailRequested to false and adds thumbnail-lg
                                // and thumbnail-sm, each followed by the document's Guid, once
                                // each to its Raven-Cascade-Delete-Attachments metadata, creating
                                // that list if absent. For a Guid g the names are thumbnail-lgg
                                // and thumbnail-smg, the same attachment keys ServerHandler
                                // writes.
                                foreach (RenderRequest rr in results)
                                {
                                    // reset the status
                                    Document.DatabaseCommands.Patch(rr.Key, new ScriptedPatchRequest() {
                                        Script = @"this.ThumbnailRequested = false;
                                                var key = 'Raven-Cascade-Delete-Attachments';
                                                var attachments = this['@metadata'][key];
                                                if (!attachments) {
                                                    attachments = [];
                                                    this['@metadata'][key] = attachments;
                                                }
                                                var guid = this.Guid;
                                                var thumbs = [ 'thumbnail-lg' + guid, 'thumbnail-sm' + guid ];
                                                for (var i = 0; i < thumbs.length; ++i) {
                                                    var thumb = thumbs[i];
                                                    if (!_.contains(attachments, thumb)) {
                                                        attachments.push(thumb);
                                                    }
                                                }"
                                    });

                                    // mock "BL"
                                    rr.Idd = ThumbnailUtils.CreateMockIddForThumbnail("__Thumbnail", rr.Guid);


                                    logger.Info("ServerSource generating Thumbnail RenderRequest DashboardId {0}", rr.Key);

                                    // The token service is resolved in its own lifetime scope,
                                    // which is disposed once the token has been copied into the
                                    // request's Idd.
                                    using (var scope = Service.Container.BeginLifetimeScope())
                                    {
                                        var ats = scope.Resolve<IAuthenticationTokenService>();
                                        // The render is given a token generated for the admin
                                        // user; the result of ResolveUserId is not kept.
                                        string token =  ats.Generate("admin");
                                        ats.ResolveUserId(token);
                                        rr.Idd.Token = token;
                                    }

                                    // sets up Idd
                                    var sender = new CoreRequest(Service);
                                    // The request that is actually queued is built by
                                    // GenerateRequest from the mock Idd; rr only carried the query
                                    // result.
                                    RenderRequest newRequest = sender.GenerateRequest(rr.Idd);
                                    // ServerHandler writes the rendered images back to the
                                    // database as attachments.
                                    newRequest.ResponseHandler = new ServerHandler();

                                    logger.Info("ServerSource adding ThumbnailRequest to queue for DashboardId {0}", rr.Key);
                                    requests.Enqueue(newRequest);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed query or patch skips the rest of this poll's results,
                                // and the loop tries again after the next wait.
                                logger.Error<Exception>("ServerSource could not query server: {0}", ex);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error<Exception>("ServerSource error processing main loop: {0}", e);
                }
            }
        }

        public void Initialize()
        {
            logger.Info("ServerSource InitializeDocumentStore()");

            // Only sets the flag; polls do nothing useful until Document has been assigned.
            isInitialized = true;
        }

        public void Start(object state)
        {
            if (isInitialized && serverThread == null)
            {
                isRunning = true;

                serverThread = new Thread(QueueRequests);
                serverThread.Start(state);
            }
        }

        public void Stop()
        {
            isRunning = false;
            if (waitHandle != null)
            {
                waitHandle.Set();
            }
            // Setting the handle first makes the loop's next WaitOne return true at once, so Join
            // waits only for any poll already in progress.
            serverThread.Join();
        }
    }
}
