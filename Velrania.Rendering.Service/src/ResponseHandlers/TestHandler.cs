/*
 * Writes the first image of a render response to the debug thumbnail folder as a PNG, creating the
 * folder if needed. The file is named by the request key's first '|' segment and a new Guid. A
 * response with no images logs a warning and writes nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

using NLog;

namespace Velrania.Rendering.Service.ResponseHandlers
{
    class TestHandler : IResponseHandler
    {
        private static Logger logger = LogManager.GetLogger("Service");

        private RenderRequest Request { get; set; }

        public void HandleResponse(object o)
        {
            RenderRequest rr = (RenderRequest)o;
            // The handler instance keeps the last request it handled.
            Request = rr;

            // debug save thumbnails
            string path = Program.DebugThumbnailSavePath;
            string outputFilePath = path + "\\" + Request.Key.Split('|')[0] + Guid.NewGuid().ToString() + "_sm.png";
            FileInfo outputFile = new FileInfo(outputFilePath);
            DirectoryInfo outdir = outputFile.Directory;

            // The file is written to this path, named by the key's first '|' segment plus a fresh
            // Guid with a .png extension.
            outputFilePath = path + "\\" + Request.Key.Split('|')[0] + Guid.NewGuid().ToString() + ".png";
            outputFile = new FileInfo(outputFilePath);
            outdir = outputFile.Directory;

            if (!outdir.Exists)
            {
                outdir.Create();
            }
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            // Checked after the folder is created, so the folder can exist even when no file is
            // written.
            if (!Request.Idd.ImageData.Any())
            {
                logger.Warn("No image data to save for " + Request.Key);
                return;
            }

            using (FileStream os = File.Create(outputFilePath))
            using (BinaryWriter writer = new BinaryWriter(os))
            {
                writer.Write(Request.Idd.ImageData[0].Data);
                writer.Close();
                os.Close();
            }
        }
    }
}
