/*
 * Output whose request and response handlers do nothing: nothing is sent to a rendering server and
 * no response is written.
 */
using System.Web;
using System.Xml.Xsl;
using Velrania.Rendering.Common;


namespace Velrania.Rendering.Server
{
    public class NullOutput : DashboardOutput
    {
        public override void ProcessRequest(HttpContext context, Parameters parameters)
        {
            // Do nothing
        }

        public override void ProcessResponse(InterDomainData idd)
        {
            // Do nothing
        }
    }
}
