/*
 * Holds the fields posted by the local login form; validation rejects a post that lacks a username
 * or a password.
 */
using System.ComponentModel.DataAnnotations;

namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class LoginInputModel
    {
        [Required]
        public string Username { get; set; }
        [Required]
        public string Password { get; set; }
        public string ReturnUrl { get; set; }
    }
}
