/*
 * Holds the shared address and port settings and creates RTP sender terminations when
 * EnableRtpSender is toggled. Each sender is made as if answering a remote SDP offer, with G729 or
 * G711A chosen by SendG729. The class passes itself as the ILocalRTPTermEventHandler of every
 * sender and ignores the digit and first-packet events it receives. Creation and teardown are
 * queued on StaticObjects.Processor, as in the proxy part, and _rtpSenders is changed only inside
 * those actions.
 */
using SeldaLix.SIP;
using SeldaLix.SIP.AvTests;
using SeldaLix.RFC2327;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SeldaLix.SIP.MvvmLevel
{
    [ComVisible(false)]
    public partial class PerformanceDebugger : BaseNotify, ILocalRTPTermEventHandler
    {

        /// <summary>
        /// Read each time a sender is built, so a change affects only senders started afterwards.
        /// </summary>
        public bool SendG729 { get; set; }
        readonly List<ILocalRTPTerm> _rtpSenders = new List<ILocalRTPTerm>();

        string _remoteRtpAddress1 = "192.168.10.60";
        public string RemoteRtpAddress1
        {
            get { return _remoteRtpAddress1; }
            set { _remoteRtpAddress1 = value; }
        }

        int _remoteRtpPort1 = 16000;
        public int RemoteRtpPort1
        {
            get { return _remoteRtpPort1; }
            set { _remoteRtpPort1 = value; }
        }

        string _remoteRtpAddress2 = "192.168.10.61";
        public string RemoteRtpAddress2
        {
            get { return _remoteRtpAddress2; }
            set { _remoteRtpAddress2 = value; }
        }

        int _remoteRtpPort2 = 26000;
        public int RemoteRtpPort2
        {
            get { return _remoteRtpPort2; }
            set { _remoteRtpPort2 = value; }
        }

        string _localRtpAddress1 = "192.168.10.7";
        public string LocalRtpAddress1
        {
            get { return _localRtpAddress1; }
            set { _localRtpAddress1 = value; }
        }

        int _localRtpPort1 = 18000;
        public int LocalRtpPort1
        {
            get { return _localRtpPort1; }
            set { _localRtpPort1 = value; }
        }

        string _localRtpAddress2 = "192.168.10.41";
        public string LocalRtpAddress2
        {
            get { return _localRtpAddress2; }
            set { _localRtpAddress2 = value; }
        }

        int _localRtpPort2 = 16000;
        public int LocalRtpPort2
        {
            get { return _localRtpPort2; }
            set { _localRtpPort2 = value; }
        }

        /// <summary>
        /// Stream count used by both StartRtpSenders and StartRtpProxies. Each stream index offsets
        /// every port by 2.
        /// </summary>
        int _rtpStreamsCount = 2;
        public int RtpStreamsCount
        {
            get { return _rtpStreamsCount; }
            set { _rtpStreamsCount = value; }
        }

        bool _enableRtpSender = false;
        public bool EnableRtpSender
        {
            get { return _enableRtpSender; }
            set
            {
                // As with EnableRtpProxy, repeated true values add another batch of senders and
                // false stops them all.
                _enableRtpSender = value;
                if (value)
                    StartRtpSenders();
                else
                    StopRtpSenders();
            }
        }

        /// <summary>
        /// The same codec is put in the remote SessionDescription and set as both desired and
        /// forced codec. The local address and port are pinned, and media direction starts as Both.
        /// Both names are built from remotePort, so streams in one batch differ by name.
        /// </summary>
        void StartRtpSender(string localAddress, int localPort, string remoteAddress, int remotePort)
        {
            var mg = MainViewModel.Instance.CallxmlEngine.SSK.SipModule.MG;
            _rtpSenders.Add(
                mg.CreateLocalRTPTermOnRemoteSDPOffer("testRtp" + remotePort, "test" + remotePort, this,
                    new SeldaLix.RFC2327.SessionDescription((SendG729 ? PayloadType.G729 : PayloadType.G711A), remoteAddress, remotePort, "test"),
                    new RtpTermCreationParameters
                    {
                        DesiredCodec = (SendG729 ? PayloadType.G729 : PayloadType.G711A),
                        ForcedCodec = (SendG729 ? PayloadType.G729 : PayloadType.G711A),
                        InitialSdpMediaDirection = MediaDirection.Both,
                        ForcedLocalRtpAddress = localAddress,
                        ForcedLocalRtpPort = localPort
                    },
                    null));
        }

        void StartRtpSenders()
        {
            StaticObjects.Processor.Enqueue(() =>
            {
                for (int i = 0; i < RtpStreamsCount; i++)
                {
                    // Only the first address pair is used. With the defaults, stream 1 binds
                    // LocalRtpPort1 + 2 = 18002 and sends to RemoteRtpPort1 + 2 = 16002.
                    StartRtpSender(LocalRtpAddress1, LocalRtpPort1 + i * 2, RemoteRtpAddress1, RemoteRtpPort1 + i * 2);
                }
            });
        }

        void StopRtpSenders()
        {
            StaticObjects.Processor.Enqueue(() =>
            {
                // Destroy comes before the COM release, and the list is cleared so that a later
                // stop finds nothing to release twice.
                foreach (var x in _rtpSenders)
                {
                    x.Destroy();
                    Marshal.ReleaseComObject(x);
                }
                _rtpSenders.Clear();
            });
        }

        /// <summary>
        /// Both handlers are empty, so incoming digits and first-packet notifications have no
        /// effect.
        /// </summary>
        void ILocalRTPTermEventHandler.OnReceivedDigit(string digit)
        {
        }

        void ILocalRTPTermEventHandler.OnReceivedFirstRtpPacket(string remoteIpAddress, int remotePort)
        {
        }

    }
}
