/*
 * Stores a finished thumbnail render in the RavenDB store shared with ServerSource and optionally
 * saves the large image to disk. When the response has images, the first is put as the attachment
 * thumbnail-lg followed by the request Guid, and the second, if present, as thumbnail-sm followed
 * by the Guid, both typed image/png. A response with no images is logged with its error. Database
 * errors are logged, but the debug save runs outside that try, so its exceptions reach the caller.
 */
using System;
using System.IO;
using System.Security.AccessControl;

using NLog;

using Raven.Abstractions.Data;
using Raven.Json.Linq;

using Velrania.Rendering.Service.RequestSources;

namespace Velrania.Rendering.Service.ResponseHandlers
{
    class ServerHandler : IResponseHandler
    {
        private static Logger logger = LogManager.GetLogger("Service");

        public void HandleResponse(object o)
        {
            RenderRequest rr = (RenderRequest)o;

            rr.CoreObject = null;

            // update Dashboard document with outputs
            try
            {
                // An empty image list marks a failed render: nothing is written, and the Idd error
                // is logged instead.
                if (rr.Idd.ImageData.Count > 0)
                {
                    logger.Info("PoolableProcess received a render");
                    using (var session = ServerSource.Document.OpenSession())
                    {
                        logger.Info("PoolableProcess opened session {0}", session.Advanced.StoreIdentifier);
                        var metadata = new RavenJObject();
                        metadata.Add("Content-Type", "image/png");
                        
                        logger.Info("PoolableProcess inserting image into database.");
                        if (rr.Idd.ImageData.Count > 0)
                        {
                            // A null etag writes the attachment without a version check, replacing
                            // any earlier thumbnail of the same name.
                            session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(string.Format("thumbnail-lg{0}", rr.Guid), null, new MemoryStream(rr.Idd.ImageData[0].Data), metadata);
                        }
                        if (rr.Idd.ImageData.Count > 1)
                        {
                            session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(string.Format("thumbnail-sm{0}", rr.Guid), null, new MemoryStream(rr.Idd.ImageData[1].Data), metadata);
                        }
                        
                        logger.Info("PoolableProcess saving session changes.");
                        session.SaveChanges();
                    }
                }
                else
                {
                    logger.Info("PoolableProcess received a failed render: {0}", rr.Idd.Error);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            

            // debug thumbnail save to disk
            if (Program.AlwaysSaveImages && rr.Idd.ImageData.Count > 0 && rr.Idd.ImageData[0].Length > 0)
            {
                // The debug copy is written only when AlwaysSaveImages is on and the first image
                // is non-empty, named by the key's first '|' segment plus a new Guid.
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

            logger.Info("PoolableProcess making process available.");
        }
    }
}
