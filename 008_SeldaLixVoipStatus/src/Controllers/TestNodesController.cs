using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    /// <summary>
    /// The signed-in tenant's test nodes; the four details pages are open to anyone with the link
    /// (the readiness test opens one in the client's browser).
    /// </summary>
    public class TestNodesController : Controller
    {
        /// <summary>
        /// Fields that the create and edit forms bind.
        /// </summary>
        private static readonly string[] EditableFields =
        {
            "Type", "TestNodeId", "LinkedTestNodeId", "MaxChannelsCount", "MaxDurationOfTestS", "Codec",
            "ContinuousTestScoreThreshold", "ContinuousTestTimeoutThresholdS", "HttpIpAddress", "HttpPort", "HttpAdminPassword",
            "SipIpAddress", "SipPort", "SipPortsRange", "RtpMinPortInRange", "NumberToDial", "CallerId", "CallsPeriodS",
            "AudioVerificationDurationS", "MaxRingingTimeSNonNullable", "AudioVerificationMethod", "CanBeUsedByAllSystemTenants",
            "EnabledNonNullable", "TxRtpDscpNonNullable", "RetestAttemptsCountNonNullable",
        };

        [Authorize]
        public ActionResult Index()
        {
            var systemTenantId = MvcApplication.GetCurrentSystemTenantId(User);
            using (var db = new VoipStatusDatabase())
            {
                return View(db.TestNodes.Where(x => x.SystemTenantId == systemTenantId).OrderBy(x => x.TestNodeId).ToList());
            }
        }

        [Authorize]
        public ActionResult Create()
        {
            return View("Edit", new TestNode());
        }

        [Authorize]
        [HttpPost]
        public ActionResult Create(FormCollection form)
        {
            var testNode = new TestNode
            {
                SystemTenantId = MvcApplication.GetCurrentSystemTenantId(User),
                TimeCreatedUtc = DateTime.UtcNow,
                TestNodeApiKey = Guid.NewGuid().ToString("N"),
            };
            if (!TryUpdateModel(testNode, EditableFields))
            {
                return View("Edit", testNode);
            }
            using (var db = new VoipStatusDatabase())
            {
                db.TestNodes.Add(testNode);
                db.SaveChanges();
            }
            SaveUploadedFiles(testNode);
            return RedirectToAction("Index");
        }

        [Authorize]
        public ActionResult Edit(int id)
        {
            using (var db = new VoipStatusDatabase())
            {
                return View(FindOwnTestNode(db, id));
            }
        }

        [Authorize]
        [HttpPost]
        public ActionResult Edit(int id, FormCollection form)
        {
            using (var db = new VoipStatusDatabase())
            {
                var testNode = FindOwnTestNode(db, id);
                if (!TryUpdateModel(testNode, EditableFields))
                {
                    return View(testNode);
                }
                db.SaveChanges();
                SaveUploadedFiles(testNode);
            }
            return RedirectToAction("Index");
        }

        public ActionResult VoipReadinessTestDetails(int id)
        {
            return Details(id);
        }

        public ActionResult ContinuousIvrAudioVerificationTestDetails(int id)
        {
            return Details(id);
        }

        public ActionResult ContinuousNetworkTestDetails(int id)
        {
            return Details(id);
        }

        public ActionResult TestDetails(int id)
        {
            return Details(id);
        }

        private ActionResult Details(int id)
        {
            using (var db = new VoipStatusDatabase())
            {
                var testNode = db.TestNodes.Include("SystemTenant").Include("TestResultGenericFields").FirstOrDefault(x => x.Id == id);
                if (testNode == null)
                {
                    return HttpNotFound();
                }
                return View("Details", testNode);
            }
        }

        private TestNode FindOwnTestNode(VoipStatusDatabase db, int id)
        {
            var testNode = db.TestNodes.Find(id);
            if (testNode == null)
            {
                throw new HttpException(404, "test node not found");
            }
            MvcApplication.AssertAccessToEntity(User, testNode.SystemTenantId);
            return testNode;
        }

        /// <summary>
        /// The playback and reference wav files of the form, stored under the node's Id.
        /// </summary>
        private void SaveUploadedFiles(TestNode testNode)
        {
            SaveUploadedFile(Request.Files["playbackFile"], testNode.PlaybackFileName);
            SaveUploadedFile(Request.Files["referenceFile"], testNode.ReferenceFileName);
        }

        private static void SaveUploadedFile(HttpPostedFileBase file, string fileName)
        {
            if (file != null && file.ContentLength > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                file.SaveAs(fileName);
            }
        }
    }
}
