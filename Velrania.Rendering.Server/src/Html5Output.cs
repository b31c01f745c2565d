/*
 * Serves the dashboard as HTML through Serve, so default dynamic HTML requests can be answered
 * from cache. The markup is written as text/html and wrapped in a single div when loadPartial is
 * set.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Xsl;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    public class Html5Output : DashboardOutput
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
            catch (Exception e){
                // Catches failures raised before Serve's own handler, such as during argument
                // merging.
                WriteErrorResponse(context, new Error(e));
            }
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
                StringBuilder sb = new StringBuilder();
                sb.Append(idd.Data);

                if(parameters.loadPartial){
                    sb.Insert(0,"<div>");
                    sb.Append("</div>");
                }

                WriteResponse(context, sb.ToString(), "text/html");
            }
            catch (Exception e)
            {
                WriteErrorResponse(context, new Error(e));
            }
        }

   }
}
