/*
 * Receives render requests over a Lidgren network server and hands them to the render pipeline. A
 * single instance, built on first access, creates and starts the server in Initialize. Start then
 * runs a background loop that waits on the server's message-received event and drains every
 * waiting message. The loop approves connections and logs warnings, errors and status changes. It
 * passes each data message, with a new CoreRequest, to the thread pool. Response handlers reply
 * and recycle messages through Server, and Stop ends the loop before shutting the server down.
 */
using System;
using System.Threading;

using NLog;

using Lidgren.Network;
using Velrania.Rendering.Service.ResponseHandlers;

namespace Velrania.Rendering.Service.RequestSources
{
    /// <summary>
    /// A "UDP/TCP" proprietary data communication approach.
    /// </summary>
    public class NetworkSource : IRequestSource
    {
        private static Logger logger = LogManager.GetLogger("Service");

        /// <summary>
        /// Upper bound in milliseconds on each wait for messages, which also bounds how long the
        /// loop takes to notice that Stop cleared the running flag.
        /// </summary>
        private const int StopCheckWaitTimeout = 250;

        private Thread networkThread;

        private bool isInitialized = false;
        private bool isRunning = false;

        /// <summary>
        /// Gets the only instance of this class.
        /// </summary>
        private static NetworkSource instance;
        /// <summary>
        /// Created on first read; every caller, NetworkHandler included, shares this one instance
        /// and its server.
        /// </summary>
        public static NetworkSource Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new NetworkSource();
                }
                return instance;
            }
        }

        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        /// <value>
        /// The server.
        /// </value>
        public NetServer Server
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the service.
        /// </summary>
        /// <value>
        /// The service.
        /// </value>
        public VelraniaThumbnailService Service
        {
            get;
            set;
        }

        private void QueueRequests(object state)
        {
            // The state passed to Start is the service; it is kept here and handed to each
            // CoreRequest.
            Service = (VelraniaThumbnailService)state;

            while (isRunning == true)
            {
                try
                {
                    // WaitOne returns false on timeout, which skips reading and loops back to
                    // recheck isRunning.
                    if (Server.MessageReceivedEvent.WaitOne(StopCheckWaitTimeout))
                    {
                        // ReadMessage returns null once the inbox is empty, which ends the drain;
                        // the pattern match binds each non-null message.
                        while (Server.ReadMessage() is NetIncomingMessage im)
                        {
                            logger.Info("NetworkSource got message type {0}", im.MessageType);

                            switch (im.MessageType)
                            {
                                case NetIncomingMessageType.ConnectionApproval:
                                    if (im.SenderConnection != null)
                                    {
                                        // Approval is given to any approval request that carries a
                                        // sender connection.
                                        im.SenderConnection.Approve();
                                        logger.Info("NetworkSource approved Connection for client " + im.SenderConnection.RemoteUniqueIdentifier);
                                    }
                                    break;

                                // handle custom messages
                                case NetIncomingMessageType.Data:

                                    // render request
                                    CoreRequest cr = new CoreRequest(Service);
                                    // Parsing and queuing run on a pool thread so this loop can
                                    // keep draining. The message itself is the work item's state
                                    // and is not recycled here.
                                    ThreadPool.QueueUserWorkItem(cr.QueueRequest, im);
                                    break;

                                // handle debug messages 
                                case NetIncomingMessageType.WarningMessage:
                                    string warning = im.ReadString();
                                    logger.Info("NetworkSource Warning: {0}", warning);
                                    break;

                                // handle error messages
                                case NetIncomingMessageType.ErrorMessage:
                                    string error = im.ReadString();
                                    logger.Info("NetworkSource Error: {0}", error);
                                    break;

                                // handle connection status messages
                                case NetIncomingMessageType.StatusChanged:
                                    // The new status arrives as a single byte that maps onto
                                    // NetConnectionStatus.
                                    NetConnectionStatus status = (NetConnectionStatus)im.ReadByte();
                                    logger.Info("NetworkSource StatusChanged: {0}", status);
                                    break;

                                // handle debug/trace/verbose messages
                                default:
                                    logger.Info("NetworkSource unhandled message type: {0}", im.MessageType);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error<Exception>("NetworkSource error processing main loop: {0}", e);
                }
            }
        }

        public void Initialize()
        {
            int workerThreads;
            int completionPortThreads;
            ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);

            logger.Info("NetworkSource Initialize() ThreadPool size worker: {0}, completion: {1}", workerThreads, completionPortThreads);

            try
            {
                InitializeServer();
                // Set only after the server starts, so if starting throws, Start stays a no-op
                // while the rest of the service keeps running.
                isInitialized = true;
            }
            catch (Exception e)
            {
                logger.ErrorException("NetworkSource failed to create a Server.", e);
            }
        }

        /// <summary>
        /// Initializes the server.
        /// </summary>
        public void InitializeServer()
        {
            // Clients must use the same application identifier to connect. Port, connection cap
            // and receive buffer size come from the service settings.
            NetPeerConfiguration npc = new NetPeerConfiguration("VelraniaService");
            npc.Port = Properties.Settings.Default.SocketPort;
            npc.MaximumConnections = Properties.Settings.Default.SocketMaxConnections;
            npc.ReceiveBufferSize = Properties.Settings.Default.SocketBufferSize;
            // Lets incoming messages be returned to the library's pool with Recycle, which
            // NetworkHandler does after replying.
            npc.UseMessageRecycling = true;
            Server = new NetServer(npc);
            Server.Start();
        }

        public void Start(object state)
        {
            if (isInitialized && networkThread == null)
            {
                isRunning = true;

                networkThread = new Thread(QueueRequests);
                networkThread.Start(state);
            }
        }

        public void Stop()
        {
            // The server is shut down only after Join confirms the loop has stopped reading from
            // it.
            isRunning = false;
            if (networkThread != null)
            {
                networkThread.Join();
            }
            if (Server != null)
            {
                Server.Shutdown("NetworkSource stopping");
            }
        }
    }
}
