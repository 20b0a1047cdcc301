/*
 * Entity for one tenant account. It holds login data, branding, notification and mail-server
 * settings, plus registration and activity metadata. A uniquely indexed email identifies the
 * tenant, and only a password hash is stored. The optional logo is a separate UploadedFile row
 * referenced by UploadedLogoFileId. The two logo helpers read that id: one builds a link to the
 * logo-serving action, the other loads the file row through a caller-supplied VoipStatusDatabase.
 */
using System.ComponentModel.DataAnnotations;
using SeldaLix.VoipStatus.Controllers;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;
using System.Linq;

namespace SeldaLix.VoipStatus.Models
{
    public class SystemTenant
    {
        public int SystemTenantId { get; set; }
        public bool IsOwnerOfSystem { get; set; }

        /// <summary>
        /// The 100-character cap keeps the column bounded so the unique index can cover it; two
        /// tenants can never share an email.
        /// </summary>
        [MaxLength(100)]
        [Index(IsUnique = true)]
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>
        /// Not mapped, so the plain password only travels through forms; PasswordHash is the
        /// persisted value.
        /// </summary>
        [NotMapped()]
        [MaxLength(100)]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        [MaxLength(100)]
        public string CompanyName { get; set; }
        /// <summary>
        /// Returns an empty string when no logo is linked, otherwise an absolute URL built from the
        /// current request's scheme and host plus this tenant's id; it does not check that the file
        /// row still exists.
        /// </summary>
        public string GetLogoUrl(Uri currentRequestUrl)
        {
            if (UploadedLogoFileId == null)
            {
                return "";
            }
            return $"{currentRequestUrl.Scheme}://{currentRequestUrl.Authority}/Home/SystemTenantLogoImage?systemTenantId={SystemTenantId}";
        }

        public int? UploadedLogoFileId { get; set; }
        /// <summary>
        /// Queries the database on each call; returns null both when no logo id is set and when the
        /// id matches no UploadedFile row.
        /// </summary>
        public UploadedFile GetUploadedLogoFile(VoipStatusDatabase db)
        {
            if (UploadedLogoFileId == null)
            {
                return null;
            }
            return db.UploadedFiles.FirstOrDefault(x => x.UploadedFileId == UploadedLogoFileId.Value);
        }

        [MaxLength(4096)]
        [Display(Name = "CSS for iframe-based integration")]
        [DataType(DataType.MultilineText)]
        public string IframeCss { get; set; }

        public DateTime? RegisteredAtUtc { get; set; }
        public DateTime? LastActiveAtUtc { get; set; }
        [MaxLength(50)]
        public string RegisteredFromIp { get; set; }
        [MaxLength(250)]
        public string RegisteredFromReferrer { get; set; }


        [MaxLength(250)]
        [Display(Name = "Emails (comma-separated list)")]
        public string VoipReadinessTest_FinishedEmails { get; set; }
        [MaxLength(250)]
        [Display(Name = "CRM HTTP API call: URL template")]
        public string VoipReadinessTest_FinishedUrlTemplate { get; set; }
        [MaxLength(10)]
        [Display(Name = "CRM HTTP API call: HTTP method")]
        public string VoipReadinessTest_FinishedHttpMethod { get; set; }
        [MaxLength(2000)]
        [DataType(DataType.MultilineText)]
        [Display(Name = "CRM HTTP API call: HTTP POST body template")]
        public string VoipReadinessTest_FinishedPostBodyTemplate { get; set; }

        [MaxLength(250)]
        [Display(Name = "Emails for alerts (comma-separated list)")]
        public string ContinuousTest_AlertEmails { get; set; }

        [MaxLength(50)]
        [Display(Name = "SMTP auth. user name")]
        public string SmtpUserName { get; set; }
        [MaxLength(50)]
        [Display(Name = "SMTP auth. password")]
        public string SmtpPassword { get; set; }
        [MaxLength(50)]
        [Display(Name = "SMTP server host name")]
        public string SmtpServerHost { get; set; }
        /// <summary>
        /// Port and SSL flag are nullable, so an unset value stays null instead of becoming 0 or
        /// false.
        /// </summary>
        [Display(Name = "SMTP server port")]
        public int? SmtpServerPort { get; set; }
        [Display(Name = "Use SSL connection")]
        public bool? SmtpUseSsl { get; set; }
        [MaxLength(50)]
        [Display(Name = "From header to send email")]
        public string SmtpFrom { get; set; }

        [MaxLength(100)]
        [Display(Name = "API key for sendgrid.com")]
        public string SendGridApiKey { get; set; }
    }
}
