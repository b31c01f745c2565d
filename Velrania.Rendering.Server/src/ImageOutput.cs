/*
 * Renders the dashboard through Serve and returns the first image from the renderer as a PNG. The
 * delivery mode comes from the output parameter, so only requests that resolve to dynamic HTML use
 * the cache lookup.
 */
using System;
using System.Web;
using System.Xml.Xsl;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    public class ImageOutput : DashboardOutput
    {
        public override void ProcessRequest(HttpContext _context, Parameters _parameters)
        {
            context = _context;
            parameters = _parameters;
            InterDomainData _idd = ConstructInterDomainData(context, parameters);
            
            try
            {
                Serve(parameters.width, parameters.height, parameters.xamlFile, _idd);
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
                // An empty ImageData list throws here and becomes an error response.
                Byte[] imageBytes = idd.ImageData[0].Data;
                WriteByteResponse(context, imageBytes, "image/png");
            }
            catch (Exception e)
            {
                WriteErrorResponse(context, new Error(e));
            }
        }
    }
}
