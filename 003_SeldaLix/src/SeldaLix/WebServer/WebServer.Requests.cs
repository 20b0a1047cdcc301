using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SIP.SoftswitchHighLevel;
using SeldaLix.Softswitch;
using WebServerLib;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The request pump: each request gets its user (login session; without one, the admin while
    /// AdminPassword is empty) in WebThreadContext, passes the firewall and the access rules of
    /// WebThreadContext, and goes to /API (ServerSideBindingProcedures), to an image or file, or to
    /// the page whose static ProcessPage serves its URL.
    /// </summary>
    public partial class WebServer
    {
        public Firewall Firewall { get; private set; }

        public WebServer(Firewall firewall)
        {
            Firewall = firewall;
        }

        /// <summary>The identity of the user "admin".</summary>
        static readonly object AdminIdentity = new object();

        /// <summary>HTML that the admin's tenant ("") inserts into the web UI (login page, page bottoms).</summary>
        public static string CustomHtmlToInsertIntoWebUI
        {
            get
            {
                var tenants = MainViewModel.Instance == null ? null : MainViewModel.Instance.Tenants;
                var tenant = WebThreadContext.CurrentTenantCLnullable ?? (tenants == null ? null : tenants.GetTenantById("", true));
                return tenant == null ? "" : tenant.CustomHtmlToInsertIntoWebUI ?? "";
            }
        }

        partial void GetCustomHtmlForPages(ref string html)
        {
            html = CustomHtmlToInsertIntoWebUI;
        }

        /// <summary>
        /// Looks up a web user: the admin, then tenants (by tenant ID), employees, suppliers and
        /// originators (by web user ID). password gets the user's stored password and auxData the
        /// identity; auxData stays null for an unknown user.
        /// </summary>
        public void httpServer_AuthenticationHandler(object sender, string user, ref string password, out object auxData)
        {
            auxData = null;
            if (string.IsNullOrEmpty(user))
                return;
            if (user == AdminUserName && !string.IsNullOrEmpty(AdminPassword))
            {
                password = AdminPassword;
                auxData = AdminIdentity;
                return;
            }
            var mvm = MainViewModel.Instance;
            var tenant = mvm.Tenants.Tenants.FirstOrDefault(x => x.TenantId == user && !string.IsNullOrEmpty(x.Password));
            if (tenant != null)
            {
                password = tenant.Password;
                auxData = tenant;
                return;
            }
            var employee = mvm.Employees.EmployeesForAllTenants.ToList().FirstOrDefault(x => x.WebUserId == user && !string.IsNullOrEmpty(x.WebPassword));
            if (employee != null)
            {
                password = employee.WebPassword;
                auxData = employee;
                return;
            }
            var supplier = mvm.Suppliers.SuppliersForAllTenants.ToList().FirstOrDefault(x => x.WebUiUserId == user && !string.IsNullOrEmpty(x.WebUiPassword));
            if (supplier != null)
            {
                password = supplier.WebUiPassword;
                auxData = supplier;
                return;
            }
            List<OriginatorViewModel> originators;
            lock (mvm.Originators.OriginatorsForAllTenants)
                originators = mvm.Originators.OriginatorsForAllTenants.ToList();
            var originator = originators.FirstOrDefault(x => x._webUiUserId == user && !string.IsNullOrEmpty(x._webUiPassword));
            if (originator != null)
            {
                password = originator._webUiPassword;
                auxData = originator;
            }
        }

        void SetCurrentUser(object identity)
        {
            WebThreadContext.CurrentUserIsAdmin = identity == AdminIdentity;
            WebThreadContext.CurrentTenant = identity as TenantViewModel;
            WebThreadContext.CurrentEmployee = identity as EmployeeViewModel;
            WebThreadContext.CurrentSupplier = identity as SupplierViewModel;
            WebThreadContext.CurrentOriginator = identity as OriginatorViewModel;
        }

        /// <summary>URL -> page class (in this assembly) and, for the price-list pages, tariffs (true) or destination sets.</summary>
        static readonly Dictionary<string, Tuple<string, bool>> _pages = new Dictionary<string, Tuple<string, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            { "/Login.html", Page("LoginPage") },
            { "/Signup.html", Page("SignupPage") },
            { "/Logout.html", Page("LogoutPage") },
            { "/SharedLink.html", Page("SharedLinkPage") },
            { "/Settings.html", Page("SettingsPage") },
            { "/NotificationSettings.html", Page("NotificationSettingsPage") },
            { "/FirewallManagement.html", Page("FirewallManagementPage") },
            { "/SystemLogFiles.html", Page("SystemLogFilesPage") },
            { "/SystemLogFile.html", Page("SystemLogFilePage") },
            { "/Tenants.html", Page("TenantsPage") },
            { "/Employees.html", Page("EmployeesPage") },
            { "/EmployeeDetails.html", Page("EmployeeDetailsPage") },
            { "/Jobs.html", Page("JobsPage") },
            { "/AudioFilesManager.html", Page("AudioFilesManagerPage") },
            { "/CallXmlDocumentation.html", Page("CallXmlDocumentationPage") },
            { "/Originators.html", Page("OriginatorsPage") },
            { "/OriginatorDetails.html", Page("OriginatorDetailsPage") },
            { "/Terminators.html", Page("TerminatorsPage") },
            { "/TerminatorDetails.html", Page("TerminatorDetailsPage") },
            { "/DialerCampaigns.html", Page("DialerCampaignsPage") },
            { "/Companies.html", Page("CompaniesPage") },
            { "/CompanyDetails.html", Page("CompanyDetailsPage") },
            { "/Suppliers.html", Page("SuppliersPage") },
            { "/Tariffs.html", Page("PricelistsPage", true) },
            { "/DestinationSets.html", Page("PricelistsPage", false) },
            { "/TariffDetails.html", Page("PricelistDetailsPage", true) },
            { "/DestinationSetDetails.html", Page("PricelistDetailsPage", false) },
            { "/RoutingGroups.html", Page("RoutingGroupsPage") },
            { "/RoutingGroupDetails.html", Page("RoutingGroupDetailsPage") },
            { "/ServicePlans.html", Page("ServicePlansPage") },
            { "/ServicePlanDetails.html", Page("ServicePlanDetailsPage") },
            { "/CDRStatistics.html", Page("CdrStatisticsPage") },
            { "/CDR2NL.html", Page("Cdr2nlPage") },
            { "/RatesStatistics.html", Page("RatesStatisticsPage") },
            { "/RatesAnalyser.html", Page("RatesAnalyserPage") },
            { "/NumberLists.html", Page("NumberListsPage") },
            { "/NumberListDetails.html", Page("NumberListDetailsPage") },
            { "/OriginatorHome.html", Page("OriginatorHomePage") },
            { "/OriginatorAuthUsers.html", Page("OriginatorAuthUsersPage") },
            { "/OriginatorCreditCardToPaypal.html", Page("OriginatorCreditCardToPaypalPage") },
            { "/OriginatorPaypalConfirmation.html", Page("OriginatorPaypalConfirmationPage") },
            { "/AddOriginatorPayment.html", Page("AddOriginatorPaymentPage") },
            { "/Invoices.html", Page("InvoicesPage") },
            { "/GatewayLocations.html", Page("GatewayLocationsPage") },
            { "/Gateways.html", Page("GatewaysPage") },
            { "/GatewayDetails.html", Page("GatewayDetailsPage") },
            { "/SimRechargeCodes.html", Page("SimRechargeCodesPage") },
            { "/ImportedCdrSets.html", Page("ImportedCdrSetsPage") },
            { "/ImportedCdrSetDetails.html", Page("ImportedCdrSetDetailsPage") },
            { "/Sims.html", Page("SimsPage") },
            { "/SimDetails.html", Page("SimDetailsPage") },
            { "/SimEvents.html", Page("SimEventsPage") },
            { "/SimOperators.html", Page("SimOperatorsPage") },
            { "/SimOperatorDetails.html", Page("SimOperatorDetailsPage") },
            { "/DIDs.html", Page("DidsPage") },
            { "/DidDetails.html", Page("DidDetailsPage") },
            { "/Blacklists.html", Page("BlacklistsPage") },
            { "/DynamicBlackLists.html", Page("DynamicBlacklistsPage") },
            { "/DynamicBlacklistDetails.html", Page("DynamicBlacklistDetailsPage") },
            { "/DialerCampaignDetails.html", Page("DialerCampaignDetailsPage") },
            { "/CDR.html", Page("CdrPage") },
            { "/Status.html", Page("StatusPage") },
            { "/CurrentCalls.html", Page("CurrentCallsPage") },
            { "/CDRColumns.html", Page("CdrColumnsPage") },
            { "/Incoming.html", Page("IncomingPage", false) },
            { "/IncomingVisual.html", Page("IncomingPage", true) },
            { "/CallDetails.html", Page("CallDetailsPage") },
            { "/VoipStatusCallDetails.html", Page("VoipStatusCallDetailsPage") },
            { "/ContinuousTestResult.html", Page("ContinuousTestResultPage") },
            { "/AudioVerificationTestResult.html", Page("AudioVerificationTestResultPage") },
            { "/Esmes.html", Page("EsmesPage", false, "SeldaLix.SMPP.") },
            { "/EsmeDetails.html", Page("EsmeDetailsPage", false, "SeldaLix.SMPP.") },
            { "/Mcs.html", Page("McsPage", false, "SeldaLix.SMPP.") },
            { "/McDetails.html", Page("McDetailsPage", false, "SeldaLix.SMPP.") },
            { "/SmsCdr.html", Page("SmsCdrPage", false, "SeldaLix.SMPP.") },
            { "/SmsCampaigns.html", Page("SmsCampaignsPage", false, "SeldaLix.SMPP.") },
            { "/SmsCampaignDetails.html", Page("SmsCampaignDetailsPage", false, "SeldaLix.SMPP.") },
        };

        static Tuple<string, bool> Page(string className, bool flag = false, string ns = "SeldaLix.WebServer.")
        {
            return Tuple.Create(ns + className, flag);
        }

        /// <summary>The report pages of the status portal (008) are opened by their test ID, and sign-up, without login.</summary>
        static readonly HashSet<string> _pagesWithoutLogin = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "/Login.html", "/Logout.html", "/Signup.html", "/ContinuousTestResult.html", "/AudioVerificationTestResult.html", "/VoipStatusCallDetails.html"
        };

        partial void ProcessRequest(IHttpRequest request, IHttpResponse response, ref bool handled)
        {
            handled = true;
            var path = request.Uri.AbsolutePath;
            WebThreadContext.CurrentRequest = request;
            WebThreadContext.CurrentResponse = response;
            WebThreadContext.ProcessingRequestNow = true;
            WebThreadContext.DemoMode = false;
            WebThreadContext.WebAuthenticationSetup = false;
            // a list of calls sets its own mode (the status page's), else calls render as CDR rows
            CallViewModel.DisplayMode = CallViewModel.DisplayModes.None;
            object identity = null;
            try
            {
                if (Firewall != null && !Firewall.AllowRequest(request))
                {
                    Answer(response, HttpStatusCode.Forbidden, "the request is blocked by the firewall");
                    return;
                }

                identity = GetSessionIdentity(request);
                if (identity == null && string.IsNullOrEmpty(AdminPassword))
                    identity = AdminIdentity;
                SetCurrentUser(identity);

                if (path.StartsWith(ServerSideBindingProcedures.ApiPrefix))
                {
                    if (request.Method == "GET")
                        WebThreadContext.AssertReadAccessForWebAPI();
                    else
                        WebThreadContext.AssertWriteAccessForWebAPI();
                    ServerSideBindingProcedures.ProcessApiRequest(request, response);
                    return;
                }

                if (path == "/logo" || path == "/topPanelLogo")
                {
                    var tenant = WebThreadContext.CurrentTenantCLnullable ?? MainViewModel.Instance.Tenants.GetTenantById("", true);
                    var data = tenant == null ? GetResourceData("top.jpg")
                        : path == "/logo" ? tenant.WebUiLogoImageData : tenant.WebUiTopPanelLogoImageData;
                    if (data == null)
                        Answer(response, HttpStatusCode.NotFound, "no logo");
                    else
                    {
                        response.ContentType = MimeMapping.GetMimeMapping(path == "/logo" ? (tenant == null ? "top.jpg" : tenant.WebUiLogoImageFileNameInTenantFolder) : (tenant == null ? "top.jpg" : tenant.WebUiTopPanelLogoImageFileNameInTenantFolder));
                        response.Body.Write(data, 0, data.Length);
                    }
                    return;
                }

                if (path == "/disconnect_call.png")
                {
                    var data = GetResourceData("disconnect_call.png");
                    response.ContentType = MimeMapping.GetMimeMapping(path);
                    response.Body.Write(data, 0, data.Length);
                    return;
                }

                if (path == "/")
                {
                    response.Redirect(identity == null ? "/Login.html"
                        : WebThreadContext.CurrentOriginator != null ? "/OriginatorHome.html"
                        : WebThreadContext.CurrentSupplier != null || WebThreadContext.CurrentEmployee != null ? "/CallDetails.html"
                        : "/Settings.html");
                    return;
                }

                if (!_pagesWithoutLogin.Contains(path) && !WebThreadContext.ReadAccessToWebPage(path))
                {
                    if (identity == null)
                        response.Redirect("/Login.html?redirect=" + HttpUtility.UrlEncode(request.Uri.PathAndQuery));
                    else
                        Answer(response, HttpStatusCode.Forbidden, "access to this page is not allowed");
                    return;
                }

                if (path == "/DownloadRecordedFile")
                {
                    var fileName = request.QueryString["fileName"];
                    if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || !File.Exists(fileName))
                        Answer(response, HttpStatusCode.NotFound, "recorded file is not found");
                    else
                    {
                        var data = File.ReadAllBytes(fileName);
                        response.ContentType = "audio/wav";
                        response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(fileName) + "\"");
                        response.Body.Write(data, 0, data.Length);
                    }
                    return;
                }

                Tuple<string, bool> page;
                MethodInfo processPage = null;
                if (_pages.TryGetValue(path, out page))
                {
                    var type = typeof(WebServer).Assembly.GetType(page.Item1);
                    processPage = type == null ? null : type.GetMethod("ProcessPage", BindingFlags.Public | BindingFlags.Static);
                }
                if (processPage == null)
                {
                    Answer(response, HttpStatusCode.NotFound, "page is not found: " + path);
                    return;
                }

                var writer = new StreamWriter(response.Body, new UTF8Encoding(false));
                var args = processPage.GetParameters().Select(p =>
                    p.ParameterType == typeof(WebServer) ? this
                    : p.ParameterType == typeof(StreamWriter) ? writer
                    : p.ParameterType == typeof(Uri) ? request.Uri
                    : p.ParameterType == typeof(IHttpRequest) ? request
                    : p.ParameterType == typeof(IHttpResponse) ? response
                    : p.ParameterType == typeof(MainViewModel) ? MainViewModel.Instance
                    : p.ParameterType == typeof(bool) ? (object)page.Item2
                    : throw new InvalidOperationException("ProcessPage parameter is not known: " + p.ParameterType)).ToArray();
                try
                {
                    processPage.Invoke(null, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                writer.Flush();
            }
            catch (UnauthorizedAccessException ex)
            {
                response.Body.SetLength(0);
                Answer(response, identity == null ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden, ex.Message);
            }
            finally
            {
                WebThreadContext.ExitLockIfEntered();
                WebThreadContext.ProcessingRequestNow = false;
                SetCurrentUser(null);
                WebThreadContext.CurrentRequest = null;
                WebThreadContext.CurrentResponse = null;
            }
        }

        static void Answer(IHttpResponse response, HttpStatusCode status, string text)
        {
            response.Status = status;
            response.ContentType = "text/plain";
            var data = Encoding.UTF8.GetBytes(text);
            response.Body.Write(data, 0, data.Length);
        }

        /// <summary>The login time and address of a tenant who logs in.</summary>
        partial void OnLoggedIn(object identity)
        {
            var tenant = identity as TenantViewModel;
            if (tenant != null && WebThreadContext.CurrentRequest != null)
            {
                tenant.LastWebLoginTime = DateTime.Now;
                tenant.LastWebLoginIpAddress = WebThreadContext.CurrentRequest.RemoteEndPoint.Address.ToString();
            }
        }

        static readonly string[][] _menu =
        {
            new[] { "/Settings.html", "Settings" }, new[] { "/Tenants.html", "Tenants" }, new[] { "/Employees.html", "Employees" },
            new[] { "/Status.html", "Status" }, new[] { "/CurrentCalls.html", "Current calls" },
            new[] { "/Originators.html", "Originators" }, new[] { "/Terminators.html", "Terminators" }, new[] { "/DialerCampaigns.html", "Dialer campaigns" },
            new[] { "/Companies.html", "Companies" }, new[] { "/Suppliers.html", "Suppliers" }, new[] { "/Tariffs.html", "Tariffs" },
            new[] { "/DestinationSets.html", "Destination sets" }, new[] { "/RoutingGroups.html", "Routing groups" },
            new[] { "/ServicePlans.html", "Service plans" }, new[] { "/DIDs.html", "DIDs" }, new[] { "/NumberLists.html", "Number lists" },
            new[] { "/CDRStatistics.html", "CDR statistics" }, new[] { "/CDR2NL.html", "CDR analyser" }, new[] { "/RatesAnalyser.html", "Rates analyser" },
            new[] { "/ImportedCdrSets.html", "Imported CDRs" }, new[] { "/Sims.html", "SIM cards" }, new[] { "/GatewayLocations.html", "Gateway locations" },
            new[] { "/Gateways.html", "Gateways" }, new[] { "/SimRechargeCodes.html", "SIM recharge codes" },
            new[] { "/Esmes.html", "ESMEs" }, new[] { "/Mcs.html", "MCs" }, new[] { "/SmsCampaigns.html", "SMS campaigns" },
            new[] { "/SmsCdr.html", "SMS CDR" },
            new[] { "/DynamicBlackLists.html", "Dynamic blacklists" }, new[] { "/FirewallManagement.html", "Firewall" },
            new[] { "/NotificationSettings.html", "Notifications" }, new[] { "/Jobs.html", "Jobs" }, new[] { "/AudioFilesManager.html", "Audio files" },
            new[] { "/Incoming.html", "Incoming script" },
            new[] { "/SystemLogFiles.html", "Logs" }, new[] { "/CallXmlDocumentation.html", "CallXML" }, new[] { "/OriginatorHome.html", "Home" },
        };

        /// <summary>The links to the pages the current user may open, and logout.</summary>
        partial void AppendMenu(StringBuilder menu)
        {
            if (!WebThreadContext.ProcessingRequestNow)
                return;
            menu.Append("<span class='s3menu'>");
            foreach (var item in _menu)
                if (WebThreadContext.ReadAccessToWebPage(item[0]) && (item[0] != "/OriginatorHome.html" || WebThreadContext.CurrentOriginator != null)
                    && (item[0] != "/Tenants.html" || WebThreadContext.CurrentUserIsMultitenantAdmin))
                    menu.AppendFormat("<a href='{0}'>{1}</a>", item[0], item[1]);
            if (!string.IsNullOrEmpty(AdminPassword) || !WebThreadContext.CurrentUserIsAdmin)
                menu.Append("<a href='/Logout.html'>Logout</a>");
            menu.Append("</span>");
        }
    }
}
