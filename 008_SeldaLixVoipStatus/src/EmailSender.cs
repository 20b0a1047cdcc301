/*
 * Sends one email to one recipient, choosing settings per tenant. Tenant values override
 * application settings. SendGrid is used when an API key results, and an SMTP server otherwise. If
 * neither a key nor a host results, the method returns without sending or throwing.
 * OptionallySendEmailToDeveloper routes messages to the developer address and holds back non-error
 * mail, depending on the request host.
 */
using SeldaLix.VoipStatus.Models;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace SeldaLix.VoipStatus
{
    public class EmailSender
    {
        public const string DeveloperEmail = "developer@vendor.example";

        /// <summary>
        /// Read once from application settings when the type initializes, so later changes to the
        /// settings are not seen.
        /// </summary>
        private static string SmtpUserName = Properties.Settings.Default.SmtpUserName;
        private static string SmtpPassword = Properties.Settings.Default.SmtpPassword;
        private static string SmtpServerHost = Properties.Settings.Default.SmtpServerHost;
        private static int SmtpServerPort = Properties.Settings.Default.SmtpServerPort;
        private static bool SmtpUseSsl = Properties.Settings.Default.SmtpUseSsl;
        private static string SmtpFrom = Properties.Settings.Default.SmtpFrom;

        private static string SendGridApiKey = Properties.Settings.Default.SendGridApiKey;

        public async static Task SendEmail(SystemTenant systemTenant, string email, string subject, string message, bool isHtml = false)
        {
            // Send email with SendGrid

            string sendGridApiKey = SendGridApiKey;
            // A tenant key overrides the application key even when the tenant also sets its own
            // SMTP server, and SendGrid then wins.
            if (systemTenant != null && !string.IsNullOrEmpty(systemTenant.SendGridApiKey))
            {
                sendGridApiKey = systemTenant.SendGridApiKey;
            }

            string smtpFrom = SmtpFrom;
            if (systemTenant != null && !string.IsNullOrEmpty(systemTenant.SmtpFrom))
            {
                smtpFrom = systemTenant.SmtpFrom;
            }

            // Send email with smtp server
            string smtpServerHost = SmtpServerHost;
            string smtpUserName = SmtpUserName;
            bool smtpUseSsl = SmtpUseSsl;
            int smtpServerPort = SmtpServerPort;
            string smtpPassword = SmtpPassword;

            // A tenant host switches every SMTP value to the tenant's, with SSL off and port 25
            // when those are unset.
            if (systemTenant != null && !string.IsNullOrEmpty(systemTenant.SmtpServerHost))
            {
                smtpServerHost = systemTenant.SmtpServerHost;
                smtpUserName = systemTenant.SmtpUserName;
                smtpUseSsl = systemTenant.SmtpUseSsl ?? false;
                smtpServerPort = systemTenant.SmtpServerPort ?? 25;
                smtpPassword = systemTenant.SmtpPassword;
                // This also sets the sender used by the SendGrid branch, and an empty tenant value
                // replaces the default.
                smtpFrom = systemTenant.SmtpFrom; // mockup email address in case of using external smtp server
            }

            // SendGrid takes precedence whenever any key, from the tenant or from the settings, is
            // set.
            if (!string.IsNullOrEmpty(sendGridApiKey))
            {
                var client = new SendGridClient(sendGridApiKey);
                var from = new EmailAddress(smtpFrom, "VoIP Status");
                var to = new EmailAddress(email);
                // isHtml chooses which content slot receives the message; the other slot is null.
                var msg = MailHelper.CreateSingleEmail(from, to, subject, isHtml == false ? message : null, isHtml == true ? message : null);
                var response = await client.SendEmailAsync(msg).ConfigureAwait(false);
                // Blocks the calling thread for 100 ms after each SendGrid send.
                Thread.Sleep(100);
            }
            else if (!string.IsNullOrEmpty(smtpServerHost))
            {
                SmtpClient client = new SmtpClient()
                {
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    EnableSsl = smtpUseSsl,
                    Host = smtpServerHost,
                    Port = smtpServerPort,
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(smtpUserName, smtpPassword)
                };
                MailMessage mailMessage = new MailMessage(smtpFrom, email)
                {
                    Subject = subject,
                    Body = message,
                    IsBodyHtml = isHtml
                };
                // Send is synchronous, so the SMTP path finishes before the returned task
                // completes.
                client.Send(mailMessage);
            }
        }

        public async static Task OptionallySendEmailToDeveloper(bool error, SystemTenant systemTenant, string subject, string message, bool isHtml = false)
        {
            // Skips only non-error mail during a request whose host lacks the domain; errors, and
            // calls made outside any request, always go to the developer address.
            if (error == false &&
                System.Web.HttpContext.Current != null &&
                System.Web.HttpContext.Current.Request != null &&
                System.Web.HttpContext.Current.Request.Url.Host.Contains("vendor.example") == false)
            {
                return;
            }

            await EmailSender.SendEmail(systemTenant, EmailSender.DeveloperEmail, subject, message, isHtml);
        }

    }
}
