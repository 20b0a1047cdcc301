using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    /// <summary>
    /// Configuration of the readiness test (007): its XML, and the binaries it downloads.
    /// </summary>
    public class AutoConfigureController : Controller
    {
        public const string SipTesterBinariesVirtualPath = "~/App_Data/SipTesterBinaries";

        public ActionResult Index(int? systemTenantId)
        {
            var baseUrl = string.Format("{0}://{1}", Request.Url.Scheme, Request.Url.Authority);
            var config = new XElement("voipReadinessTestConfig",
                new XAttribute("sipTesterBinariesUrl", baseUrl + "/AutoConfigure/SipTesterBinaries"));
            var settings = new XElement("settings", config);
            if (systemTenantId != null)
            {
                using (var db = new VoipStatusDatabase())
                {
                    var systemTenant = db.SystemTenants.Find(systemTenantId.Value);
                    if (systemTenant != null)
                    {
                        config.Add(new XAttribute("logoUrl", systemTenant.GetLogoUrl(Request.Url)));
                        var testNode = db.TestNodes.FirstOrDefault(x => x.SystemTenantId == systemTenant.SystemTenantId && x.Type == TestNodeType.VoipReadinessTest);
                        if (testNode != null)
                        {
                            // settings of the readiness test (SeldaLix.SIP reads each element's text)
                            settings.Add(new XElement("VoipStatusResultsUrl", baseUrl + "/TestNodes/VoipReadinessTestDetails/" + testNode.Id),
                                new XElement("VoipStatusReportUrl", baseUrl + "/ContinousMonitoringReportsHandler"),
                                new XElement("VoipStatusApiKey", testNode.TestNodeApiKey));
                        }
                    }
                }
            }
            return Content(new XDocument(settings).ToString(), "text/xml");
        }

        /// <summary>
        /// Without a file name: the names of the binaries, one a line. With one: that file.
        /// </summary>
        public ActionResult SipTesterBinaries(string fileName)
        {
            var directory = Server.MapPath(SipTesterBinariesVirtualPath);
            if (string.IsNullOrEmpty(fileName))
            {
                var names = Directory.Exists(directory) ? Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(x => x) : Enumerable.Empty<string>();
                return Content(string.Join("\r\n", names), "text/plain");
            }
            var path = Path.Combine(directory, Path.GetFileName(fileName));
            if (!System.IO.File.Exists(path))
            {
                return HttpNotFound();
            }
            return File(path, "application/octet-stream", Path.GetFileName(path));
        }
    }
}
