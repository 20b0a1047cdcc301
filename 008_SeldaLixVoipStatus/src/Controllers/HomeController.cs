using System.IO;
using System.Web;
using System.Web.Mvc;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// The 007 readiness test exe, copied here by the build.
        /// </summary>
        public const string VoipReadinessTestExeVirtualPath = "~/App_Data/VoipReadinessTest/SeldaLix.VoipReadinessTest.exe";

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Serves the readiness test exe under a file name that carries its AutoConfigure URL
        /// ("...%url" + URL-encoded URL), which the exe reads back from its own name.
        /// </summary>
        public ActionResult VoipReadinessTestDownload(int? systemTenantId)
        {
            if (systemTenantId == null && Request.IsAuthenticated)
            {
                systemTenantId = MvcApplication.GetCurrentSystemTenantId(User);
            }
            var autoConfigureUrl = string.Format("{0}://{1}/AutoConfigure", Request.Url.Scheme, Request.Url.Authority);
            if (systemTenantId != null)
            {
                autoConfigureUrl += "?systemTenantId=" + systemTenantId;
            }
            var fileName = "SeldaLixVoipReadinessTest%url" + HttpUtility.UrlEncode(autoConfigureUrl) + ".exe";
            return File(Server.MapPath(VoipReadinessTestExeVirtualPath), "application/octet-stream", fileName);
        }

        public ActionResult SystemTenantLogoImage(int systemTenantId)
        {
            using (var db = new VoipStatusDatabase())
            {
                var systemTenant = db.SystemTenants.Find(systemTenantId);
                var file = systemTenant?.GetUploadedLogoFile(db);
                if (file == null)
                {
                    return HttpNotFound();
                }
                return File(file.FileData, MimeMapping.GetMimeMapping(file.FileName ?? "logo.png"));
            }
        }
    }
}
