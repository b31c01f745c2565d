/*
 * Renders the dashboard through Serve and returns the first item in ImageData as a PDF. The
 * delivery mode comes from ConstructInterDomainData, so it follows the output parameter.
 */
using System;
using System.Web;
using System.Xml.Xsl;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    public class PdfOutput : DashboardOutput
    {
        public override void ProcessRequest(HttpContext _context, Parameters _parameters)
        {
            context = _context;
            parameters = _parameters;
            InterDomainData idd = ConstructInterDomainData(context, parameters);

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

        public override void
        ProcessResponse(InterDomainData idd)
        {
            if (idd.Error != null)
            {
                WriteErrorResponse(context, idd.Error);
                return;
            }

            try
            {
                // An empty ImageData list throws here and is answered as an error.
                Byte[] pdfBytes = idd.ImageData[0].Data;
                WriteByteResponse(context, pdfBytes, "application/pdf");
            }
            catch (Exception e)
            {
                WriteErrorResponse(context, new Error(e));
            }
        }
    }
}
