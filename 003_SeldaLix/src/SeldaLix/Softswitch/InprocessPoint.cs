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
    /// processing on the point's RTP termination (a central point's one sends no RTP).
    /// </summary>
    public class InprocessPoint : Point
    {
        ILocalRTPTerm _rtpTerm;

        /// <summary>
        /// The engine's termination of the point: the call's one for a proxy point, created on
        /// first use for a central point.
        /// </summary>
        public ILocalRTPTerm RtpTerm
        {
            get
            {
                if (_rtpTerm == null)
                    _rtpTerm = SSK.SipModule.MG.CreateLocalSDPAgent(name, new RtpTermCreationParameters { DisableRtp = true }, null).RtpTerm;
                return _rtpTerm;
            }
            set { _rtpTerm = value; }
        }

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
            var op = new Operation(userCallback, "connecting {0} with {1}", this, peerPoint);
            try
            {
                RtpTerm.Connect(((InprocessPoint)peerPoint).RtpTerm, mediaDirection);
                if (connectedPoints.ContainsKey(peerPoint))
                {
                    connectedPoints[peerPoint] = new PointConnectionInfo(peerPoint, mediaDirection);
                    peerPoint.connectedPoints[this] = new PointConnectionInfo(this, MediaDirectionProcedures.GetOppositeDirection(mediaDirection));
                }
                else
                    OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                op.DoCallback();
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
        }

        public override void EndCreateOrModifyConnection(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public override IAsyncResult BeginDestroyConnection(Point peerPoint, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback, "disconnecting {0} from {1}", this, peerPoint);
            try
            {
                RtpTerm.Connect(((InprocessPoint)peerPoint).RtpTerm, MediaDirection.None);
                OnDisconnectedPoint(peerPoint);
                op.DoCallback();
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        public override IAsyncResult BeginCreatePlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
        {
            var op = new Operation(userCallback, "creating player on {0}", this);
            try
            {
                var player = RtpTerm.CreatePlayer();
                player.BeginStart(description, ar =>
                {
                    try
                    {
                        player.EndStart(ar);
                        op.DoCallback(player);
                    }
                    catch (Exception exc)
                    {
                        op.DoCallbackWithException(exc);
                    }
                }, stoppedHandler);
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        public override IPlayer EndCreatePlayer(IAsyncResult ar)
        {
            return (IPlayer)Operation.End(ar);
        }

        class Recorder : IDisposable
        {
            public ILocalRTPTerm Term;
            public void Dispose() { Term.StopRecorder(); }
        }

        public override IAsyncResult BeginCreateRecorder(RecorderDescription description, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback, "creating recorder on {0}", this);
            try
            {
                RtpTerm.StartRecorder(description.FileName);
                op.DoCallback(new Recorder { Term = RtpTerm });
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        public override IDisposable EndCreateRecorder(IAsyncResult ar)
        {
            return (IDisposable)Operation.End(ar);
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
