/*
 * Contract for one authentication scheme. It checks a user name against a password, sid or SAML
 * document, against the current HTTP context, or against an ASP.NET or HttpListener request. The
 * user name is passed by ref, so an implementation may change it.
 */
using System.Security;
using System.Web;
using System.Net;
using System.Xml;
namespace Velrania.Server.Core.Interfaces
{
    public interface IAuthenticationProvider
    {
        bool Authenticate(ref string username, SecureString password, string sid = null, XmlDocument saml = null);
        bool AuthenticateHttpContext(ref string username);
        bool AuthenticateHttpRequest(ref string username, HttpRequestBase request);
        bool AuthenticateHttpRequest(ref string username, HttpListenerRequest request);
    }
}
