/*
 * Returns a finished render to the network client that asked for it, then optionally saves the
 * first image for debugging. The InterDomainData is serialized and sent, prefixed by its length,
 * over NetworkSource's server on the connection that sent the request. The incoming message is
 * then recycled and the client disconnected, so each connection serves one response. Failures in
 * either step are logged or ignored and do not propagate to the caller.
 */
using System;
using System.IO;
using System.Security.AccessControl;

using NLog;

using Lidgren.Network;

using Velrania.Rendering.Common;
using Velrania.Rendering.Service.RequestSources;

namespace Velrania.Rendering.Service.ResponseHandlers
{
    class NetworkHandler : IResponseHandler
    {
        private static Logger logger = LogManager.GetLogger("Service");

        public void HandleResponse(object o)
        {
            RenderRequest rr = (RenderRequest)o;
            logger.Info("NetworkHandler HandleResponse");

            // Drops the request's reference to its core object before replying.
            rr.CoreObject = null;

            // send response to client
            try
            {
                var iddBytes = BinarySerializer.Serialize(rr.Idd);

                NetServer Server = NetworkSource.Instance.Server;
                NetOutgoingMessage om = Server.CreateMessage();
                // An Int32 length is written before the raw bytes so the client knows how much to
                // read; a 1500 byte payload travels as 4 + 1500 bytes.
                om.Write(iddBytes.Length);
                om.Write(iddBytes);
              
                NetIncomingMessage im = rr.IncomingMessage;
                if (im != null)
                {
                    NetConnection nc = im.SenderConnection;
                    if (nc != null)
                    {
                        // ReliableOrdered makes Lidgren resend until the message is delivered, in
                        // order with the connection's other messages.
                        Server.SendMessage(om, nc, NetDeliveryMethod.ReliableOrdered);
                    }

                    // recycle the message
                    if (im.Data != null)
                    {
                        // Returns the message buffer to the server's pool, which NetworkSource
                        // allows by enabling message recycling.
                        NetworkSource.Instance.Server.Recycle(im);
                    }

                    // disconnect from the client after each response
                    nc = im.SenderConnection;
                    if (nc != null)
                    {
                        logger.Info("NetworkHandler disconnecting client {0}", nc.RemoteUniqueIdentifier);
                        nc.Disconnect("Farewell");
                    }
                }
                else
                {
                    logger.Error("NetworkHandler could not find the SenderConnection {0}", im);
                }
            }
            catch (Exception e)
            {
                logger.Error("NetworkHandler encountered an exception returning response: {0}", e);
            }


            // debug thumbnail save to disk
            try
            {
                // Runs only when AlwaysSaveImages is on and the first image has data. The file
                // name is the key's first '|' segment plus a new Guid, so repeated saves get
                // distinct names.
                if (Program.AlwaysSaveImages && rr.Idd.ImageData.Count > 0 && rr.Idd.ImageData[0].Length > 0)
                {
                    string path = Program.DebugThumbnailSavePath;
                    string outputFilePath = path + "\\" + rr.Key.Split('|')[0] + Guid.NewGuid().ToString() + ".png";
                    FileInfo outputFile = new FileInfo(outputFilePath);
                    DirectoryInfo outdir = outputFile.Directory;

                    if (!outdir.Exists)
                    {
                        outdir.Create();
                    }
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }

                    using (FileStream os = File.Create(outputFilePath))
                    using (BinaryWriter writer = new BinaryWriter(os))
                    {
                        // only renders the large (0) image for now
                        writer.Write(rr.Idd.ImageData[0].Data);
                        writer.Close();
                        os.Close();
                    }
                }
            }
            catch (Exception)
            {
                // nothing to do here, just don't break anything
            }
        }
    }
}
