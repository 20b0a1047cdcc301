/*
 * Handles the sign-up form: on POST it checks the requested user name and route type, then creates
 * a parent originator holding the web UI login and a child named user_routeType for the route
 * type, tech. prefix and IP address. Any failure, from the checks or from adding the child, is
 * caught and shown under the form as HTML-encoded text. The form lists each non-empty route type
 * as an option.
 */
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class SignupPage
    {
        /// <summary>
        /// The sign-up form (no login needed): a POST creates an originator of the admin's tenant with the
        /// given web UI user and password, and its child originator for the chosen route type with the tech.
        /// prefix and IP address the calls come from.
        /// </summary>
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpRequest request)
        {
            string message = "";
            if (request.Method == "POST")
            {
                // The body is parsed like a query string, so values are URL-decoded; a missing
                // field yields null, and routeType, techPrefix and ipAddress fall back to "".
                var form = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(request.Body.ToArray()));
                string user = form["user"], routeType = form["routeType"] ?? "";
                try
                {
                    // Checks run in order and the first one that fails ends the attempt before
                    // anything is added: a valid ID, no originator found by GetById(user, ""), no
                    // web UI user already using the name, and a known non-empty route type.
                    WebThreadContext.AssertValidId(user);
                    if (MainViewModel.Instance.Originators.GetById(user, "") != null)
                        throw new ArgumentException(string.Format("originator '{0}' already exists", user));
                    MainViewModel.Instance.AssertUniqueWebUiAuthUser(user);
                    if (!TerminatorViewModel.RouteTypesS.Contains(routeType) || routeType == "")
                        throw new ArgumentException("please select the route type");
                    // The parent is built here but added only after the child, inside the lock;
                    // user u1 with route type R gives a parent u1 and a child u1_R whose parent ID
                    // is u1.
                    var parent = new OriginatorViewModel(MainViewModel.Instance.CallxmlEngine.SSK, MainViewModel.Instance.Originators, true)
                    {
                        _originatorId = user,
                        _enabled = true,
                        TenantId = "",
                        _webUiUserId = user,
                        _webUiPassword = form["password"],
                        _email = form["email"],
                    };
                    // The child first: an IP address and tech. prefix in use refuse it before the parent is added.
                    lock (MainViewModel.Instance.Originators.OriginatorsForAllTenants)
                    {
                        CreateChildOriginator("", user, routeType, form["techPrefix"] ?? "", form["ipAddress"] ?? "");
                        MainViewModel.Instance.Originators.OriginatorsForAllTenants.Add(parent);
                    }
                    // Runs after the lock is released, once both originators are in the list; only
                    // the parent is passed.
                    MainViewModel.Instance.Originators.OnOriginatorEdited(parent);
                    message = "<br/>your account is created: <a href='/Login.html'>log in</a>";
                }
                catch (Exception ex)
                {
                    // The message is HTML-encoded because it can contain the user name taken from
                    // the form.
                    message = "<br/><span style='color: red'>" + HttpUtility.HtmlEncode(ex.Message) + "</span>";
                }
            }

            // The empty route type is left out of the options, matching the check that rejects "".
            string routeTypes = string.Concat(TerminatorViewModel.RouteTypesS.Where(x => x != "").Select(x => string.Format("<option>{0}</option>", HttpUtility.HtmlEncode(x))));
            webServerCore.WriteContentPageFrameless(writer, string.Format("<p style='text-align:center'><img src='logo' style='max-height: 100px' /></p><div style='margin: auto; margin-top: 20px; width: 250px; padding: 10px; background-color: #BCD'><b style='margin-left: 50px'>Sign up</b><form method='post'>" +
                "<input style='margin: 5px' type='text' placeholder='user name' name='user' required /><br/><input style='margin: 5px' type='password' placeholder='password' name='password' required /><br/>" +
                "<input style='margin: 5px' type='text' placeholder='email' name='email' /><br/>route type: <select name='routeType'>{0}</select><br/>" +
                "<input style='margin: 5px' type='text' placeholder='your IP address' name='ipAddress' /><br/><input style='margin: 5px' type='text' placeholder='tech. prefix' name='techPrefix' /><br/>" +
                "<button style='margin: 5px' type='submit'>Sign up</button></form>{1}<br/><a href='/Login.html'>log in</a></div>{2}", routeTypes, message, WebServer.CustomHtmlToInsertIntoWebUI), "Sign up");
        }

        /// <summary>
        /// Adds the child straight to OriginatorsForAllTenants and returns it; its ID joins the
        /// parent ID and route type with an underscore, and the caller holds the list's lock during
        /// the call.
        /// </summary>
        private static OriginatorViewModel CreateChildOriginator(string tenantId, string parentOriginatorId, string routeType, string techPrefix, string authIpAddress)
        {
            var ovm = new OriginatorViewModel(MainViewModel.Instance.CallxmlEngine.SSK, MainViewModel.Instance.Originators, true)
            {
                _originatorId = parentOriginatorId + "_" + routeType,
                _parentOriginatorId = parentOriginatorId,
                _techPrefix = techPrefix,
                _enabled = true,
                TenantId = tenantId,
                _routeType = routeType,
                AuthIpAddresses = authIpAddress,
            };
            MainViewModel.Instance.Originators.OriginatorsForAllTenants.Add(ovm);
            return ovm;
        }
	}
}
