using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The web UI's server: an HttpServer (WebServerLib) on the address and port of the settings
    /// WebServerAddress / WebServerPort. This part holds the page frame, the embedded resources and
    /// the login sessions; WebServer.Requests.cs holds the request pump, the routing to the pages and
    /// the users.
    /// </summary>
    public partial class WebServer : IDisposable
    {
        public const string AuthCookieName = "SeldaLixAuthCookie";
        public const string AdminUserName = "admin";

        /// <summary>
        /// Password of the user "admin". When it is empty, a request without login is served as the
        /// admin (see WebThreadContext.GetCurrentTenantIdOrEmptyStringForAdmin).
        /// </summary>
        public static string AdminPassword
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.WebAdminPassword, ""); }
        }

        #region resources
        const string ResourcePrefix = "SeldaLix.WebServer.Resources.";

        /// <summary>
        /// A file of WebServer/Resources, embedded in the assembly; null when there is none.
        /// </summary>
        public static byte[] GetResourceData(string name)
        {
            using (var stream = typeof(WebServer).Assembly.GetManifestResourceStream(ResourcePrefix + name))
            {
                if (stream == null)
                    return null;
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string GetResourceString(string name)
        {
            var data = GetResourceData(name);
            if (data == null)
                throw new FileNotFoundException("web resource is not found: " + name);
            return Encoding.UTF8.GetString(data);
        }
        #endregion

        #region page frame
        /// <summary>
        /// Writes the page: head, top panel with the menu of the current user, then the content
        /// (whose placeholders the page has rendered already).
        /// </summary>
        public void WriteContentPage(StreamWriter writer, string html, string title = null, string head = "")
        {
            var menu = new StringBuilder();
            AppendMenu(menu);
            writer.Write(
                "<!DOCTYPE html><html><head><meta charset='utf-8' /><title>{0}</title>{1}{2}</head><body style='margin: 0'>" +
                "<div style='background: #2A4A6A; padding: 4px 10px'><img src='/topPanelLogo' style='max-height: 40px; vertical-align: middle' alt='' /> {3}</div>" +
                "<div style='padding: 10px'>{4}</div>{5}</body></html>",
                System.Web.HttpUtility.HtmlEncode(PageTitle(title)), Style, head ?? "", menu, html, CustomHtmlForPages());
        }

        /// <summary>
        /// The page without top panel and menu (login, shared links, reports for the status portal).
        /// </summary>
        public void WriteContentPageFrameless(StreamWriter writer, string html, string title)
        {
            writer.Write("<!DOCTYPE html><html><head><meta charset='utf-8' /><title>{0}</title>{1}</head><body>{2}</body></html>",
                System.Web.HttpUtility.HtmlEncode(PageTitle(title)), Style, html);
        }

        /// <summary>
        /// The page's title with the one that the program sets (ProductInfo): the SIP tester's prefix
        /// before it, the softswitch's title after it.
        /// </summary>
        static string PageTitle(string title)
        {
            return string.Join(" - ", new[] { ProductInfo.WebInterfaceAppTitlePrefix, title, ProductInfo.WebInterfaceAppTitle }.Where(x => !string.IsNullOrEmpty(x)));
        }

        const string Style = "<style>body { font-family: Arial, sans-serif; font-size: 13px } table { border-collapse: collapse } " +
            "th, td { border: 1px solid #BBB; padding: 2px 5px } .s3menu a { color: #FFF; margin-right: 12px; text-decoration: none } .saveButton { color: #C00 }</style>";

        /// <summary>The menu links of the current user (WebServer.Requests.cs).</summary>
        partial void AppendMenu(StringBuilder menu);

        /// <summary>The tenant's own HTML for the bottom of each page (WebServer.Requests.cs).</summary>
        string CustomHtmlForPages()
        {
            string html = null;
            GetCustomHtmlForPages(ref html);
            return html ?? "";
        }
        partial void GetCustomHtmlForPages(ref string html);
        #endregion

        #region login sessions
        /// <summary>
        /// Cookie value -> identity given by the authentication handler (the admin marker, a tenant,
        /// an employee, a supplier or an originator). Sessions live while the program runs.
        /// </summary>
        readonly Dictionary<string, object> _sessions = new Dictionary<string, object>();

        /// <summary>
        /// Opens a session for the identity, sets its cookie and returns the cookie's value (API
        /// clients send it back as cookie or as header SeldaLixAuthCookie).
        /// </summary>
        public string SetAuthCookie(IHttpResponse response, object auxData)
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            var value = BitConverter.ToString(bytes).Replace("-", "");
            lock (_sessions)
                _sessions[value] = auxData;
            OnLoggedIn(auxData);
            response.Cookies.Add(new Cookie(AuthCookieName, value, "/") { HttpOnly = true });
            return value;
        }

        partial void OnLoggedIn(object identity);

        public void ClearAuthCookie(IHttpResponse response)
        {
            var value = GetAuthCookieValue(WebThreadContext_CurrentRequest);
            if (value != null)
                lock (_sessions)
                    _sessions.Remove(value);
            response.Cookies.Add(new Cookie(AuthCookieName, "", "/") { Expires = new DateTime(2000, 1, 1) });
        }

        /// <summary>The request being processed on this thread (set by the request pump).</summary>
        [ThreadStatic]
        static IHttpRequest WebThreadContext_CurrentRequest;

        static string GetAuthCookieValue(IHttpRequest request)
        {
            if (request == null)
                return null;
            var cookie = request.Cookies[AuthCookieName];
            if (cookie != null && cookie.Value != "")
                return cookie.Value;
            var header = request.Headers[AuthCookieName];
            return string.IsNullOrEmpty(header) ? null : header;
        }

        /// <summary>The identity of the request's session; null when it has none.</summary>
        object GetSessionIdentity(IHttpRequest request)
        {
            var value = GetAuthCookieValue(request);
            if (value == null)
                return null;
            lock (_sessions)
            {
                object identity;
                return _sessions.TryGetValue(value, out identity) ? identity : null;
            }
        }
        #endregion

        #region server
        HttpServer _httpServer;

        /// <summary>The port listened on (after Start).</summary>
        public int Port { get { return _httpServer == null ? 0 : _httpServer.Port; } }

        /// <summary>
        /// Listens on WebServerAddress (default 127.0.0.1) and WebServerPort (default 8080); port 0
        /// in the settings leaves the web UI off.
        /// </summary>
        public void Start()
        {
            var port = StaticObjects.GetSettingsIntValue(SettingsNames.WebServerPort, 8080);
            if (port == 0)
                return;
            Start(IPAddress.Parse(StaticObjects.GetSettingsStringValue(SettingsNames.WebServerAddress, "127.0.0.1")), port);
        }

        public void Start(IPAddress address, int port)
        {
            Stop();
            _httpServer = new HttpServer();
            _httpServer.RequestReceived += (sender, e) =>
            {
                WebThreadContext_CurrentRequest = e.Request;
                try
                {
                    ProcessRequest(e.Request, e.Response);
                }
                finally
                {
                    WebThreadContext_CurrentRequest = null;
                }
            };
            _httpServer.Start(address, port);
            Logs.WriteToLog(LogModule.web, this, LogLevel.Info, "web server listens on {0}:{1}", address, _httpServer.Port);
        }

        void ProcessRequest(IHttpRequest request, IHttpResponse response)
        {
            bool handled = false;
            ProcessRequest(request, response, ref handled);
            if (!handled)
                response.Status = HttpStatusCode.NotFound;
        }

        /// <summary>The request pump (WebServer.Requests.cs).</summary>
        partial void ProcessRequest(IHttpRequest request, IHttpResponse response, ref bool handled);

        public void Stop()
        {
            var server = _httpServer;
            _httpServer = null;
            if (server != null)
                server.Stop();
        }

        public void Dispose()
        {
            Stop();
        }
        #endregion
    }
}
