using System.Linq;
using System.Web.Mvc;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    public class ContinuousIvrAudioVerificationTestNodesController : Controller
    {
        /// <summary>
        /// The wav file that the node plays into its test calls, found by the node's API key.
        /// </summary>
        public ActionResult DownloadPlaybackFile(string apiKey)
        {
            using (var db = new VoipStatusDatabase())
            {
                var testNode = db.TestNodes.FirstOrDefault(x => x.TestNodeApiKey == apiKey);
                if (testNode == null || !System.IO.File.Exists(testNode.PlaybackFileName))
                {
                    return HttpNotFound();
                }
                return File(testNode.PlaybackFileName, "audio/wav", testNode.Id + ".wav");
            }
        }
    }
}
