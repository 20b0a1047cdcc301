/*
 * Form model for entering a license key of up to 100 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;


namespace SeldaLix.VoipStatus.Models
{
    public class LicenseInfoViewModel
    {
        [MaxLength(100)]
        [Display(Name = "License key")]
        public string LicenseKey { get; set; }
    }
}
