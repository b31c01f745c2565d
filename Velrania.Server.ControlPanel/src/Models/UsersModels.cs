/*
 * View models for the user account screens: editing a profile, registering by e-mail, creating a
 * registered user, and reporting a bulk upload. Validation comes from data annotation attributes.
 * The same user name and e-mail patterns are repeated on each model and must be changed together.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Velrania.Server.Core.Dto;
using Velrania.Server.ControlPanel.Attributes;
using System.Security;

namespace Velrania.Server.ControlPanel.Models
{
    /// <summary>
    /// Editable profile fields for an existing account, including the lock flag; UserName is
    /// pattern-checked but not marked required.
    /// </summary>
    public class EditModel
    {
        /// <summary>
        /// A user name must start with a lowercase letter, digit or underscore, and later
        /// characters may also be a period, dash or at sign, so "bob.smith" passes and "Bob" fails.
        /// </summary>
        [Display(Name = "Username")]
        [RegularExpression(@"^[a-z0-9_][a-z0-9\._\-\@]*", ErrorMessage = "Usernames may consist only of lowercase letters, numbers, period, dash, at, and underscore characters.")]
        public string UserName { get; set; }

        [Required]
        [DataType(DataType.EmailAddress)]
        [Display(Name = "Email Address")]
        [RegularExpression(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$", ErrorMessage = "Please enter a valid e-mail address.")]
        public string EmailAddress { get; set; }

        [Required]
        [Display(Name = "Full Name")]
        public string FullName { get; set; }

        [DataType(DataType.PhoneNumber)]
        [Display(Name = "Phone Number")]
        public string PhoneNumber { get; set; }

        [Display(Name = "Company")]
        public string Company { get; set; }

        [Display(Name = "Position")]
        public string Position { get; set; }

        public string ClearAvatar { get; set; }
        public Boolean HasAvatar { get; set; }
        public string UpdateStatus { get; set; }
        public string UserId { get; set; }

        [Display(Name = "Account locked")]
        public Boolean IsLocked { get; set; }
    }

    public class RegisterModel
    {
        [Display(Name = "Email Address")]
        [RegularExpression(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$", ErrorMessage = "Please enter a valid e-mail address.")]
        [Required]
        [DataType(DataType.EmailAddress)]
        public string EmailAddress { get; set; }
    }

    public class CreateRegisteredModel
    {
        /// <summary>
        /// Unlike EditModel, the user name here is required as well as pattern-checked.
        /// </summary>
        [Required]
        [Display(Name = "Username")]
        [RegularExpression(@"^[a-z0-9_][a-z0-9\._\-\@]*", ErrorMessage = "Usernames may consist only of lowercase letters, numbers, period, dash, at, and underscore characters.")]
        public string CreateRegisteredUserName { get; set; }

        [DataType(DataType.EmailAddress)]
        [Required]
        [RegularExpression(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$", ErrorMessage = "Please enter a valid e-mail address.")]
        [Display(Name = "Email Address")]
        public string EmailAddress { get; set; }

        [Required]
        [Display(Name = "Full Name")]
        public string FullName { get; set; }

        [DataType(DataType.PhoneNumber)]
        [Display(Name = "Phone Number")]
        public string PhoneNumber { get; set; }

        [Display(Name = "Company")]
        public string Company { get; set; }

        [Display(Name = "Position")]
        public string Position { get; set; }

        public string UpdateStatus { get; set; }
    }

    /// <summary>
    /// Result of a bulk user upload: the users created, those rejected, and a status text for the
    /// page.
    /// </summary>
    public class UploadUsersModel
    {
        public UserDto[] UsersAdded { get; set; }
        public UserDto[] UsersFailed { get; set; }
        public string UploadStatus { get; set; }
    }
}
