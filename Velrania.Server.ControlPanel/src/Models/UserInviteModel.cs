/*
 * Form model for inviting users; EmailAddresses is a required single string.
 */
using System.ComponentModel.DataAnnotations;

namespace Velrania.Server.ControlPanel.Models
{
    // Invite (creation + invite) (not add or edit)
    public class UserInviteModel
    {
        [Required]
        public string EmailAddresses { get; set; }

        public string Id { get; set; }
    }
}
