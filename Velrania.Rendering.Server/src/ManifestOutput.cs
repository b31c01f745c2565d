/*
 * Asks a rendering server for the manifest with the __Manifest command and turns the returned XML
 * into HTML with scripts/Manifest.xslt. It calls the NetworkClient directly instead of Serve, so
 * there is no cache lookup, purge or argument merging before sending.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using System.IO;
using System.Xml.Xsl;
using System.Xml.Linq;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    public class ManifestOutput : DashboardOutput
    {
        private NetworkClient client;

        public override void ProcessRequest(HttpContext _context, Parameters _parameters)
        {
            context = _context;
            parameters = _parameters;
            // idd is set here because Serve, which normally sets it, is not called.
            idd = ConstructInterDomainData(context, parameters);
            idd.Command = "__Manifest";
            xamlFile = string.Empty;

            try
            {
                // Get a rendering server
                client = new NetworkClient(Utils.GetRenderingServer());
                client.SendData(this, idd);
            }
            catch (Exception e)
            {
                WriteErrorResponse(context, new Error(e));
            }
            Unload();
        }

        public override void ProcessResponse(InterDomainData idd)
        {
            if (idd.Error != null)
            {
                WriteErrorResponse(context, idd.Error);
                return;
            }

            try
            {
                XElement data = XElement.Parse(idd.Data);
                if (data == null)
                {
                    throw new Exception("Could not parse manifest or it was empty.");
                }

                // The root is renamed to Manifest whatever name the server used, so the stylesheet
                // always sees that element.
                data.Name = "Manifest";
                XslCompiledTransform transform = new XslCompiledTransform();
                transform.Load(context.Server.MapPath("~\\scripts\\Manifest.xslt"));

                XDocument doc = new XDocument();
                string XSLResult = string.Empty;
                StringBuilder sb = new StringBuilder();

                using (XmlWriter w = XmlWriter.Create(sb))
                {
                    using (XmlReader r = XmlReader.Create(new StringReader(data.ToString())))
                    {
                        // Moves the reader onto the root element before the transform.
                        r.MoveToContent();
                        transform.Transform(r, w);
                        XSLResult = sb.ToString();
                    }
                }

                WriteResponse(context, XSLResult, "text/html");
            }
            catch (Exception e)
            {
                WriteErrorResponse(context, new Error(e));
            }
        }
    }
}
