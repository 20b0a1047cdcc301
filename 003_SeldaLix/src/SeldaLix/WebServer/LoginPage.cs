/*
 * Serves the login form and, on POST, checks the user name and password sent in the form body. The
 * stored password comes from the server's authentication handler; on a match an auth cookie is
 * set, the firewall is told of the valid login, and the browser is redirected, or with
 * noredirect=true the cookie value goes back in a header instead. A mismatch is reported to the
 * firewall and the form is shown again with an error line.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class LoginPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpRequest request, IHttpResponse response)
        {
            try
            {
                var content = new StringBuilder();
                string titleText = "Login";
                string errorMsg = "";

                if (request.Method == "POST")
                {
                    string user = "";
                    string password = "";
                    // The body is read as ASCII and split on & and =; a pair without = is skipped,
                    // only user and password are kept, and a repeated key overwrites the earlier
                    // value.
                    foreach (var keyValueStr in Encoding.ASCII.GetString(request.Body.ToArray()).Split('&'))
                    {
                        var parts = keyValueStr.Split('=');
                        if (parts.Length < 2)
                            continue;
                        string key = parts[0];
                        string value = HttpUtility.UrlDecode(parts[1]);
                        if (key == "user")
                        {
                            user = value;
                        }
                        else if (key == "password")
                        {
                            password = value;
                        }
                    }

                    string passwordSavedInSettings = "";
                    object auxData;
                    // Login succeeds only when the handler returns a non-null auxData and the
                    // stored password equals the posted one exactly; auxData is then handed to
                    // SetAuthCookie.
                    webServerCore.httpServer_AuthenticationHandler(null, user, ref passwordSavedInSettings, out auxData);

                    if (auxData != null && passwordSavedInSettings == password)
                    {
                        var cookieContent = webServerCore.SetAuthCookie(response, auxData);
                        webServerCore.Firewall.GotRequestWithValidAuthentication(request);

                        // With noredirect=true the cookie content is returned in a
                        // SeldaLixAuthCookie header instead of a redirect.
                        if(HttpUtility.ParseQueryString(request.Uri.Query)["noredirect"] != "true")
                        {
                            var url = HttpUtility.ParseQueryString(request.Uri.Query)["redirect"];
                            if (String.IsNullOrEmpty(url))
                            {
                                var uri = request.Uri.ToString();
                                url = uri.Substring(0, uri.Length - request.Uri.PathAndQuery.Length);
                            }
                            // The redirect value must be an absolute URI, or the Uri constructor
                            // throws and the exception is logged and rethrown below; only its path
                            // and query are used.
                            var uri2 = new Uri(url);
                            
                            response.Redirect(uri2.PathAndQuery);
                        }
                        else
                        {
                            response.AddHeader(WebServer.AuthCookieName, cookieContent);
                        }
                    }
                    else
                    {
                        webServerCore.Firewall.OnBadPasswordRequest(request);
                        errorMsg = "<br/><span style='color: red'>invalid user name or password</span>";
                    }
                }


                // The sign-up link appears only when both product flags are set.
                string linkToSignup = ProductInfo.ProductIsSeldalixSoftswitch && ProductInfo.EnableVoipMarketplaceFeatures ? "<a href='/Signup.html'>sign up</a><br/>" : "";

                content.AppendFormat("<p style='text-align:center'><img src='logo' style='max-height: 100px' /></p><div style='margin: auto; margin-top: 20px; width: 200px; padding: 10px; background-color: #BCD'><b style='margin-left: 50px'>Login</b><form method='post'><input style='margin: 10px' type='text' placeholder='enter user name' id='user' name='user' required /><br/><input style='margin: 10px' type='password' placeholder='enter password' id='password' name='password' required /><br/><button style='margin: 10px' type='submit' >Login</button>{0}</form>{1}<div style='color: #666; margin-top: 20px'><a href='http://www.softswitch-vendor.example/VoIP/SoftswitchPBX/SipVoipPbxSoftswitch.aspx' style='color: #666; margin-left: 50px'>SeldaLix Softswitch</a></div></div>{2}", errorMsg, linkToSignup, WebServer.CustomHtmlToInsertIntoWebUI);
                webServerCore.WriteContentPageFrameless(writer, content.ToString(), titleText);
            }
            catch (Exception ex)
            {
                // Any exception is logged here and then passed on to the caller.
                Logs.OnException(ex);
                throw ex;
            }
        }
    }
}
