using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A media point inside the engine's process: a call's proxy point (its RTP termination seen
    /// as a point) or the central (mixing) point of a context, that any number of points may
    /// connect to. Connections, players and recorders on it are made by the engine's media
    /// processing: they need the engine stand-in (stubs/MediaGateway, a later issue).
    /// </summary>
    public class InprocessPoint : Point
    {
        const string EngineStandIn = "needs the engine stand-in (stubs/MediaGateway, a later issue)";

        public readonly string SipCallId;
        public readonly SoftswitchKernel SSK;
        public readonly SipCall SipCall;
        public readonly RtpTermCreationParameters DesiredTermCreationParameters;
        public readonly string CentralPointAdditionalInfo;
        public readonly List<Point> ConnectedExternalPoints;
        public readonly Processor Processor;

        public InprocessPoint(string name, string sipCallId, ReferenceHolder referenceHolder, SoftswitchKernel ssk,
            RtpTermCreationParameters desiredTermCreationParameters, string centralPointAdditionalInfo, List<Point> connectedExternalPoints,
            SipCall sipCall, Processor ssproc)
            : base(name, referenceHolder)
        {
            SipCallId = sipCallId;
            SSK = ssk;
            DesiredTermCreationParameters = desiredTermCreationParameters;
            CentralPointAdditionalInfo = centralPointAdditionalInfo;
            ConnectedExternalPoints = connectedExternalPoints;
            SipCall = sipCall;
            Processor = ssproc;
        }

        public override bool CanConnectWithMultiplePoints
        {
            get { return true; }
        }

        /// <summary>
        /// The sound card's connection to this point (SendOnly: the call is heard, ReceiveOnly:
        /// the microphone speaks into it). The sound card module is not rebuilt, so it stays None.
        /// </summary>
        public MediaDirection ConnectionToAudioDevice { get; set; }

        public override bool CanCreateConnection(Type peerPointType, MediaDirection mediaDirection)
        {
            return typeof(InprocessPoint).IsAssignableFrom(peerPointType);
        }

        public override void BeginCreateOrModifyConnection(Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
        {
            throw new NotImplementedException("media connections " + EngineStandIn);
        }

        public override void EndCreateOrModifyConnection(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public override IAsyncResult BeginDestroyConnection(Point peerPoint, AsyncCallback userCallback)
        {
            throw new NotImplementedException("media connections " + EngineStandIn);
        }

        public override void EndDestroyConnection(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Where the debug recordings of a call go: the DebugMedia folder under the base
        /// directory, the file names starting with the date, caller, called and Call-ID (made
        /// safe for file names).
        /// </summary>
        public static string GetDebugMediaFileNamePrefix(string callerId, string calledId, string sipCallId, SoftswitchKernel ssk)
        {
            var dir = Path.Combine(StaticObjects.BaseDirectory, "DebugMedia");
            Directory.CreateDirectory(dir);
            var name = string.Format("{0:yyyyMMdd_HHmmss}_{1}_{2}_{3}", ssk.DateTimeNow, callerId, calledId, sipCallId);
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return Path.Combine(dir, sb.ToString());
        }
    }
}
