/*
 * Holds the registration form data: all three text fields are required, and ConfirmPassword must
 * equal Password. IdentityResult can carry the outcome of an identity operation, such as its
 * errors.
 */
using Microsoft.AspNetCore.Identity;
using System.ComponentModel.DataAnnotations;

namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class RegisterViewModel
    {
        [Required]
        public string Username { get; set; }
        [Required, DataType(DataType.Password)]
        public string Password { get; set; }
        [Required, DataType(DataType.Password), Compare("Password")]
        public string ConfirmPassword { get; set; }
        public string ReturnUrl { get; set; }

        public IdentityResult IdentityResult { get; set; }
    }
}
