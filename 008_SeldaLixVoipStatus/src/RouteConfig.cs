/*
 * Maps URLs to controller actions. Requests for .axd handlers are excluded, and any other path is
 * read as controller, action and optional id, defaulting to Home/Index.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace SeldaLix.VoipStatus
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // E.g. /TestNodes/TestDetails/5 calls the TestDetails action on the TestNodes
            // controller with id 5.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
