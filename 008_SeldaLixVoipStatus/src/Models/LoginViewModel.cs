/*
 * Form model holding an email and a password, each with a confirmation copy and capped at 100
 * characters, plus a remember-me flag; no field is marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace SeldaLix.VoipStatus.Models
{
    public class LoginViewModel
    {
        [MaxLength(100)]
        public string Email { get; set; }
        [MaxLength(100)]
        [Display(Name = "Confirm email")]
        public string ConfirmEmail { get; set; }

        [MaxLength(100)]
        public string Password { get; set; }

        [MaxLength(100)]
        [Display(Name = "Confirm password")]
        public string ConfirmPassword { get; set; }

        public bool RememberMe { get; set; }
    }
}
