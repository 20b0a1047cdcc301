/*
 * Clears the auth cookie and redirects the browser to the login page; a short body with the Logout
 * heading is still written inside the shared frame after the redirect is set.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class LogoutPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpRequest request, IHttpResponse response)
        {
            var content = new StringBuilder();
            string titleText = "Logout";
            content.AppendFormat("<h3>{0}</h3>", titleText);

            webServerCore.ClearAuthCookie(response);
            response.Redirect("/Login.html");

            webServerCore.WriteContentPage(writer, content.ToString(), titleText, "");
        }
    }
}
