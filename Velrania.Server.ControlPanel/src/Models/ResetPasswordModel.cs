/*
 * Holds the password reset form: the new password twice as SecureString values, checked by custom
 * length and compare attributes, plus the reset token, e-mail and a status text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security;
using System.Web;
using Velrania.Server.ControlPanel.Attributes;

namespace Velrania.Server.ControlPanel.Models {
    public class ResetPasswordModel {
        [Required]
        [DataType(DataType.Password)]
        [SecureStringLength(256, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [Display(Name = "New Password")]
        public SecureString ResetNewPassword { get; set; }

        /// <summary>
        /// The compare attribute finds ResetNewPassword by name, so renaming that property means
        /// changing this string too.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Re-enter new Password")]
        [SecureStringCompare("ResetNewPassword", ErrorMessage = "New passwords do not match.")]
        public SecureString ResetConfirmNewPassword { get; set; }

        public string Status { get; set; }
        public string ResetToken { get; set; }
        public string Email { get; set; }
        public Boolean HideInput { get; set; }
    }
}
