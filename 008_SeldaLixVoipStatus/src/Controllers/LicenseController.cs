using System.Web.Mvc;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    /// <summary>
    /// The system owner's licence page: shows and stores the licence key setting.
    /// </summary>
    [Authorize(Roles = "owner")]
    public class LicenseController : Controller
    {
        public ActionResult Index()
        {
            using (var db = new VoipStatusDatabase())
            {
                return View(new LicenseInfoViewModel { LicenseKey = db.GetSystemSettingStr(SystemSetting.Name_LicenseKey) });
            }
        }

        [HttpPost]
        public ActionResult Index(LicenseInfoViewModel model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }
            using (var db = new VoipStatusDatabase())
            {
                db.SetSystemSettingStr(SystemSetting.Name_LicenseKey, model.LicenseKey);
            }
            return RedirectToAction("Index");
        }
    }
}
