/*
 * The signed-in user as the forms ticket carries it: the user id, the authentication token the
 * sign-in generated and the user name. The ticket's user data holds it as JSON.
 */
using System.Security.Principal;

namespace Velrania.Server.ControlPanel.Models
{
    public class CustomIdentity : IIdentity
    {
        public string Id { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }

        public string AuthenticationType
        {
            get { return "Forms"; }
        }

        public bool IsAuthenticated
        {
            get { return !string.IsNullOrEmpty(Id); }
        }
    }
}
