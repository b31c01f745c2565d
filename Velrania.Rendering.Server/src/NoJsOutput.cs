/*
 * Gives browsers without JavaScript a PNG image of the dashboard at a fixed size. The delivery
 * mode is forced to StaticHtml, which skips the cache lookup in Serve, and the first rendered
 * image is returned.
 */
using System;
using System.Web;
using System.Xml.Xsl;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    public class NoJsOutput : DashboardOutput
    {
        public override void ProcessRequest(HttpContext _context, Parameters _parameters)
        {
            context = _context;
            parameters = _parameters;

            // Force width and height for no JS browsers
            string[] nojsimagesize = Utils.AppSetting("nojsimagesize").Split('x');
            // nojsimagesize has the form WIDTHxHEIGHT, so 800x600 gives width 800 and height 600.
            // The request's own size is overwritten before the request data is built.
            parameters.width = double.Parse(nojsimagesize[0]);
            parameters.height = double.Parse(nojsimagesize[1]);

            InterDomainData idd = ConstructInterDomainData(context, parameters);
            idd.DeliveryMode = DeliveryMode.StaticHtml;

            try
            {
                Serve(parameters.width, parameters.height, parameters.xamlFile, idd);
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
