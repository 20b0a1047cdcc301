/*
 * The ASP.NET application class: it registers routes at startup, rewrites the URL scheme per
 * request, and throttles error emails to the developer. On forms authentication it turns the
 * cookie's user name into a CustomIdentity that carries the tenant record from the database.
 * GetCurrentSystemTenant, GetCurrentSystemTenantId and AssertAccessToEntity depend on
 * FormsAuthentication_OnAuthenticate having attached that identity; without it they throw
 * UnauthorizedAccessException.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Security.Principal;
using System.Web.Routing;
using System.Web.Security;
using System.Linq;
using System.Collections.Generic;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus
{
    public class MvcApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Identity whose name is the tenant's email; it keeps the loaded tenant entity so later
        /// code needs no second lookup.
        /// </summary>
        public class CustomIdentity : System.Security.Principal.GenericIdentity
        {
            public SystemTenant SystemTenant
            {
                get;
                private set;
            }
            public CustomIdentity(SystemTenant systemTenant) : base(systemTenant.Email)
            {
                SystemTenant = systemTenant;
            }
        }

        protected void Application_Start()
        {
            // Areas are registered before the default route, so their routes are checked first.
            AreaRegistration.RegisterAllAreas();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_BeginRequest()
        {
            var url = Context.Request.Url.ToString();
            // Matching is by substring over the whole URL, so these paths also match when they
            // appear in a query string.
            if (url.Contains("TestNodes/VoipReadinessTestDetails") ||
                url.Contains("TestNodes/ContinuousIvrAudioVerificationTestDetails") ||
                url.Contains("TestNodes/ContinuousNetworkTestDetails") ||
                url.Contains("TestNodes/TestDetails"))
            {
                // allow insecure http connections for VoipReadinessTestDetails and ContinuousIvrAudioVerificationTestDetails
                // for better compatibility with older devices
                if (Context.Request.IsSecureConnection == true)
                {
                    Response.Redirect(Context.Request.Url.ToString().Remove(4, 1));
                }
            }
            else if (Properties.Settings.Default.RequireHttps == true && Context.Request.IsSecureConnection == false)
            {
                // Local development addresses on http are not upgraded.
                if (Context.Request.Url.ToString().StartsWith("http://localhost:") == false)
                {
                    Response.Redirect(Context.Request.Url.ToString().Insert(4, "s"));
                }
            }
        }

        /// <summary>
        /// Shared across all requests; it records the last send so that at most one error email
        /// goes out per 600 seconds.
        /// </summary>
        private static DateTime? _lastTimeUtcSentErrorEmail = null;
        private const double MinIntervalBetweenErrorEmailsS = 600.0;

        protected void Application_Error(Object sender, EventArgs e)
        {
            Exception thrownException = Server.GetLastError();
            // Reported before ClearError, since GetLastError returns nothing after the error is
            // cleared.
            HandleException(thrownException);

            Response.Clear();
            Server.ClearError();
            // Only a generic message is written; the exception details are passed to
            // HandleException above.
            Response.Write("<html><body>error</body></html>");
        }

        public static void HandleException(Exception exception)
        {
            try
            {
                string s = exception.ToString();

                // The first exception after startup always qualifies; later ones qualify only when
                // more than 600 s have passed since the last email actually sent.
                bool sendEmail = false;
                DateTime nowUtc = DateTime.UtcNow;
                if (_lastTimeUtcSentErrorEmail == null)
                {
                    sendEmail = true;
                }
                else
                {
                    TimeSpan ts = nowUtc - _lastTimeUtcSentErrorEmail.Value;
                    if (ts.TotalSeconds > MinIntervalBetweenErrorEmailsS)
                    {
                        sendEmail = true;
                    }
                }
                if (sendEmail == true)
                {
                    // avoid sending asp.net mvc 'public action method not found' error messages
                    if (!(s.Contains("public action method ") && s.Contains("was not found on controller")))
                    {
                        // Set only when mailing, so filtered missing-action errors do not start a
                        // new quiet period.
                        _lastTimeUtcSentErrorEmail = nowUtc;
                        string subject = "SeldaLix VoipStatus error in ASP.NET";
                        string message = string.Format("IP: {0}\r\nError: {1}\r\nURL: {2}", Misc.IpLocationsString, s, Misc.RequestUrl);
                        // Wait blocks until the email finishes; send failures reach the catch
                        // below and are discarded.
                        System.Threading.Tasks.Task.Run(() => EmailSender.OptionallySendEmailToDeveloper(error: true, systemTenant: null, subject: subject, message: message)).Wait();
                    }
                }

            }
            catch
            {
                // never throw on error in Application_Error method, that would indefinitely repeat it
            }
        }

        protected void FormsAuthentication_OnAuthenticate(Object sender, FormsAuthenticationEventArgs e)
        {
            if (Request.Cookies[FormsAuthentication.FormsCookieName] != null)
            {
                try
                {
                    // A tampered cookie makes Decrypt throw CryptographicException, caught below,
                    // and the request stays anonymous.
                    FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(Request.Cookies[FormsAuthentication.FormsCookieName].Value);
                    // An expired ticket leaves the request anonymous.
                    if (ticket.Expired)
                    {
                        return;
                    }
                    string username = ticket.Name;

                    List<string> roles = new List<string>();
                    using (VoipStatusDatabase db = new VoipStatusDatabase())
                    {
                        // The ticket name must match a tenant email; with no match the request
                        // stays anonymous.
                        SystemTenant systemTenant = db.SystemTenants.SingleOrDefault(u => u.Email == username);
                        if (systemTenant == null)
                        {
                            return;
                        }

                        // "owner" is the only role ever assigned; all other tenants get an empty
                        // role list.
                        if (systemTenant.IsOwnerOfSystem == true)
                        {
                            roles.Add("owner");
                        }

                        CustomIdentity customIdentity = new CustomIdentity(systemTenant);

                        // Replacing e.User is what makes the identity visible to
                        // GetCurrentSystemTenant.
                        e.User = new GenericPrincipal(customIdentity, roles.ToArray());
                    }

                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // cookie is invalid (probably changed manually), do nothing (user can continue as a non-authenticated one)
                }

            }
        }

        public static SystemTenant GetCurrentSystemTenant(IPrincipal user)
        {
            // Any principal not built by the authentication handler, anonymous ones included,
            // fails this cast.
            CustomIdentity customIdentity = user.Identity as CustomIdentity;
            if (customIdentity == null)
            {
                throw new System.UnauthorizedAccessException("SystemTenant is unauthorized 1298");
            }
            return customIdentity.SystemTenant; 
        }

        public static int GetCurrentSystemTenantId(IPrincipal user)
        {
            SystemTenant st = GetCurrentSystemTenant(user);
            return st.SystemTenantId;
        }

        public static void AssertAccessToEntity(IPrincipal user, int systemTenantId)
        {
            // Throws rather than returning false, so callers use it as a guard before touching a
            // record that belongs to another tenant.
            if (GetCurrentSystemTenantId(user) != systemTenantId)
            {
                throw new System.UnauthorizedAccessException("invalid tenant id of database record");
            }
        }


        /// <summary>
        /// Cache for the property below; it is public, so setting it to null forces the URL to be
        /// built again.
        /// </summary>
        public static string _downloadVoipReadinessTestUrl = null;
        public static string DownloadVoipReadinessTestUrl
        {
            get
            {
                if (_downloadVoipReadinessTestUrl != null)
                {
                    return _downloadVoipReadinessTestUrl;
                }

                if (Properties.Settings.Default.DownloadVoipReadinessTestFromCurrentDomain == false)
                {
                    _downloadVoipReadinessTestUrl = @"http://vendor.example/VoIP/VoipStatus/DownloadVoipReadinessTest.ashx";
                }
                else
                {
                    // Built from the scheme and authority of whichever request first reads the
                    // property, then reused for all later requests whatever their host.
                    _downloadVoipReadinessTestUrl = string.Format("{0}://{1}/Home/VoipReadinessTestDownload",
                        System.Web.HttpContext.Current.Request.Url.Scheme,
                        System.Web.HttpContext.Current.Request.Url.Authority);
                }

                return _downloadVoipReadinessTestUrl;
            }
        }


    }
}
