/*
 * Links a user id to a hub, with publisher and owner flags.
 */
namespace Velrania.Server.Core
{
    public class Member
    {
        public string UserId { get; set; }
        public bool IsPublisher { get; set; }
        public bool IsOwner { get; set; }
    }
}
