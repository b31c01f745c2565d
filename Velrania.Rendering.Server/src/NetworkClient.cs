/*
 * Sends an InterDomainData request to a remote rendering service over a Lidgren client and hands
 * the reply to a DashboardOutput. SendData stores the output and the request, starts the client
 * and connects with a "Hello" hail. The rest of the exchange runs on the caller's thread, with
 * WaitForConnect, WaitForData and ReceiveData calling one another. Each wait blocks on the
 * client's message signal for a configured timeout, reads one message, and then sends, receives,
 * retries or gives up according to that message and the connection status. Payloads in both
 * directions are a byte array preceded by its length. The exchange finishes by passing the result
 * to CacheProcessResponse or by calling HandleConnectionFailure, with the client shut down in both
 * cases.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Velrania.Rendering.Common;
using Lidgren.Network;
using NLog;

namespace Velrania.Rendering.Server
{
    internal class NetworkClient
    {
        internal static Logger logger = NLog.LogManager.GetLogger("Server");
        /// <summary>
        /// Holds the request until ReceiveData replaces it with the reply, which happens only when
        /// the reply's XamlFile matches.
        /// </summary>
        internal InterDomainData idd;
        private DashboardOutput output;
        private RenderingServer server;
        private NetClient client;

        private System.Diagnostics.Stopwatch stopWatch;

        /// <summary>
        /// These are defaults. InitializeConfiguration replaces them from application settings when
        /// the object is constructed.
        /// </summary>
        private TimeSpan connectWaitTimeout = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// The retry counters drop on each Disconnected status and are never reset, so they apply
        /// across the whole life of this instance. With 1, the first Disconnected leads to one more
        /// wait and the second one aborts.
        /// </summary>
        private int connectionRetries = 1;

        private TimeSpan dataWaitTimeout = TimeSpan.FromMilliseconds(8 * 1000);
        private int dataRetries = 3;

        internal NetworkClient(RenderingServer _server)
        {
            server = _server;
            if (server == null)
            {
                Exception e = new NullReferenceException("NetworkClient got null server.");
                logger.Error(e);
                throw e;
            }
            InitializeConfiguration();
            NetPeerConfiguration config = new NetPeerConfiguration("VelraniaService");
            // Enabling recycling lets ReceiveData return the incoming message to the client with
            // Recycle.
            config.UseMessageRecycling = true;
            client = new NetClient(config);
        }

        private void InitializeConfiguration()
        {
            // Each current field value is passed as the fallback, so a missing setting keeps its
            // default. A value that does not parse makes Parse throw, and the constructor fails.
            this.connectWaitTimeout = TimeSpan.FromMilliseconds(double.Parse(Utils.AppSetting("ConnectWaitTimeoutMS", connectWaitTimeout.TotalMilliseconds.ToString())));
            this.connectionRetries = int.Parse(Utils.AppSetting("ConnectWaitTimeoutRetries", connectionRetries.ToString()));
            this.dataWaitTimeout = TimeSpan.FromMilliseconds(double.Parse(Utils.AppSetting("DataWaitTimeoutMS", dataWaitTimeout.TotalMilliseconds.ToString())));
            this.dataRetries = int.Parse(Utils.AppSetting("DataWaitTimeoutRetries", dataRetries.ToString()));
        }

        internal void SendData(DashboardOutput _output, InterDomainData _idd)
        {
            output = _output;
            idd = _idd;

            logger.Info("NetworkClient Connecting to rendering Service {0}", server.Name);
            client.Start();
            InitiateConnection();
        }

        internal void InitiateConnection()
        {
            // The timing read in WaitForData starts here, so it covers the connect, every connect
            // wait and the send.
            this.stopWatch = System.Diagnostics.Stopwatch.StartNew();
            NetOutgoingMessage outMsg = client.CreateMessage();
            outMsg.Write("Hello");

            client.Connect(server.EndPoint, outMsg);
            WaitForConnect();
        }

        private void WaitForConnect()
        {
            NetIncomingMessage inc = null;

            logger.Info("NetworkClient Waiting for Connect to {0}", server.Name);
            // The result of WaitOne is ignored. If nothing is queued, ReadMessage gives null and
            // only an error is logged, and the status checks below still decide what happens next.
            client.MessageReceivedEvent.WaitOne(connectWaitTimeout);
            inc = client.ReadMessage();
            if (inc != null)
            {
                string message = inc.ReadString();
                logger.Info("NetworkClient Received message from rendering Service: {0} : {1}", server.Name, message);
            }
            else
            {
                logger.Error("NetworkClient Timed out waiting {0} seconds for message from rendering Service {1}", connectWaitTimeout.Seconds, server.Name);
            }
            if (client.ConnectionStatus == NetConnectionStatus.Connected)
            {
                NetOutgoingMessage outMsg = client.CreateMessage();
                byte[] inter = BinarySerializer.Serialize(idd);
                // The length goes first, then the bytes. ReceiveData reads the reply in the same
                // layout.
                outMsg.Write(inter.Length);
                outMsg.Write(inter);
                client.SendMessage(outMsg, NetDeliveryMethod.ReliableOrdered);
                WaitForData();
                return;
            }
            if (client.ConnectionStatus == NetConnectionStatus.Disconnected)
            {
                if (connectionRetries-- > 0)
                {
                    logger.Info("NetworkClient [Send] Received Disconnected from rendering Service {0}, retries remaining: {1}", server.Name, connectionRetries);
                    WaitForConnect();
                    return;
                }
                logger.Error("NetworkClient [Send] Received Disconnected from rendering Service {0}, aborting request[1].", server.Name);
                Abort();
                return;
            }
            // Any other status, such as one still connecting, waits again without using up a
            // retry.
            WaitForConnect();
        }

        private void WaitForData()
        {
            TimeSpan connectTimeTaken = this.stopWatch.Elapsed;
            this.stopWatch.Stop();

            logger.Info("NetworkClient Waiting for Data from {0}, connection took {1}ms", server.Name, connectTimeTaken.TotalMilliseconds);

            NetIncomingMessage inc = null;
            client.MessageReceivedEvent.WaitOne(dataWaitTimeout);
            inc = client.ReadMessage();

            if (inc != null)
            {
                logger.Info("NetworkClient Received message from rendering Service: {0} : {1}", server.Name, inc.MessageType.ToString());
            }
            else
            {
                logger.Info("NetworkClient Timed out waiting {0} seconds for message from rendering Service {1}", dataWaitTimeout.Seconds, server.Name);
            }
            // A message that is not a Data message is dropped, and the connection status below
            // decides what to do next.
            if (inc != null)
            {
                if (inc.MessageType == NetIncomingMessageType.Data)
                {
                    ReceiveData(inc);
                    return;
                }
            }
            if (client.ConnectionStatus == NetConnectionStatus.Disconnected)
            {
                if (dataRetries-- > 0)
                {
                    logger.Info("NetworkClient [Receive] Received Disconnected from rendering Service {0}, retries remaining: {1}", server.Name, dataRetries);
                    WaitForData();
                    return;
                }
                logger.Error("NetworkClient [Receive] Received Disconnected from rendering Service {0}, aborting request[1].", server.Name);
                Abort();
                return;
            }
            WaitForData();
        }

        private void ReceiveData(NetIncomingMessage msg)
        {
            int dataSize = msg.ReadInt32();
            byte[] data = msg.ReadBytes(dataSize);
            logger.Info("NetworkClient Received Data from rendering Service {0}, {1} bytes.", server.Name, dataSize);

            InterDomainData idd_temp = BinarySerializer.Deserialize<InterDomainData>(data);

            // A reply for a different XAML file is not accepted. The error is recorded on the
            // original request, which is still passed to CacheProcessResponse.
            if (idd_temp.XamlFile != idd.XamlFile)
            {
                string errorMsg = string.Format("NetworkClient Received Data from rendering Service {0} does not match requested data: expected {1}, received {2}.", server.Name, idd.XamlFile, idd_temp.XamlFile);
                logger.Error(errorMsg);
                idd.Error = new Error(errorMsg);
            }
            else
            {
                idd = idd_temp;
            }
            // The message is recycled only after its payload has been read and deserialized.
            client.Recycle(msg);
            output.CacheProcessResponse(idd);

            client.Shutdown("Done");
        }

        private void Abort()
        {
            // The client is shut down before the output is told about the failure.
            client.Shutdown("Abort");
            output.HandleConnectionFailure();
        }
    }
}
