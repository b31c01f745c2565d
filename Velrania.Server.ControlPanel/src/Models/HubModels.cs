/*
 * Form and list models for hubs: creating a hub with a member limit, listing hubs along with the
 * caller's role and the owners, and confirming a delete by re-entering a password.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Velrania.Server.Core.Dto;
using Velrania.Server.ControlPanel.Attributes;

namespace Velrania.Server.ControlPanel.Models
{
    public class CreateHubModel
	{
        [Required]
        public string Name { get; set; }

        [Required]
        [Range(1, 32767)]   // SQL SMALLINT
        public int MemberLimit { get; set; }

        public string OwnerUsername { get; set; }

        public string Status { get; set; }
    }

    /// <summary>
    /// Extends HubDto with the viewing user's role and the hub's owner list.
    /// </summary>
    [Serializable]
    public class MyHubDto : HubDto
    {
		public string MyRole { get; set; }
		
        public List<MemberDto> Owners { get; set; }
    }

    public class DeleteHubConfirmationModel
    {
		/// <summary>
		/// The password is held as a SecureString and not a string, so length checks go through the
		/// project's SecureStringLength attribute.
		/// </summary>
		[SecureStringLength(256, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        [Required]
        public System.Security.SecureString Password { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string HubId { get; set; }
    }
}
