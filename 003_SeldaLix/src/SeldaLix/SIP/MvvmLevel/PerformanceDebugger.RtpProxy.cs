/*
 * Starts or tears down RTP proxies when EnableRtpProxy is toggled, using the MG object reached
 * through MainViewModel. Each proxy joins two legs, and each leg takes its address and port
 * settings from the Sender part of this class. Creation and teardown are both enqueued on
 * StaticObjects.Processor, and the _rtpProxies list is read and written only inside those queued
 * actions.
 */
using SeldaLix.SIP;
using SeldaLix.SIP.AvTests;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SeldaLix.SIP.MvvmLevel
{
    public partial class PerformanceDebugger : BaseNotify, ILocalRTPTermEventHandler
    {

        readonly List<IRtpProxy> _rtpProxies = new List<IRtpProxy>();

        bool _enableRtpProxy = false;
        public bool EnableRtpProxy
        {
            get { return _enableRtpProxy; }
            set
            {
                // The previous value is not checked. Setting true twice queues a second set of
                // proxies onto the same list, and setting false stops every proxy in it.
                _enableRtpProxy = value;
                if (value)
                    StartRtpProxies();
                else
                    StopRtpProxies();
            }
        }

        /// <summary>
        /// Leg 1 is connected in one call. Leg 2 is opened with BeginConnect2, and its remote port
        /// is supplied only in the later EndConnect2, so the three calls must stay in this order.
        /// </summary>
        void StartRtpProxy(int localPort1, string localAddress1, int remotePort1, string remoteAddress1, int localPort2, string localAddress2, int remotePort2, string remoteAddress2)
        {
            var mg = MainViewModel.Instance.CallxmlEngine.SSK.SipModule.MG;
            // The name is built from localPort1. Ports step by 2 for each stream, so each proxy in
            // one batch gets a different name.
            var rtpProxy = mg.CreateRtpProxy("test" + localPort1);
            _rtpProxies.Add(rtpProxy);
            string localIp;
            int localPort;
            rtpProxy.Connect1(remoteAddress1, remotePort1, localPort1, localAddress1, out localIp, out localPort);
            rtpProxy.BeginConnect2(remoteAddress2, localPort2, localAddress2, out localIp, out localPort);
            rtpProxy.EndConnect2(remoteAddress2, remotePort2);
        }

        void StartRtpProxies()
        {
            StaticObjects.Processor.Enqueue(() =>
            {
                // RtpStreamsCount and the port settings are read when the queued action runs, not
                // when the property was set.
                for (int i = 0; i < RtpStreamsCount; i++)
                {
                    // Stream i uses base + 2·i on every port. With the default RemoteRtpPort1 of
                    // 16000 and two streams, leg 1 targets 16000 and then 16002.
                    var remotePort1 = RemoteRtpPort1 + i * 2;
                    var remotePort2 = RemoteRtpPort2 + i * 2;
                    var localPort1 = LocalRtpPort1 + i * 2;
                    var localPort2 = LocalRtpPort2 + i * 2;
                    StartRtpProxy(
                        localPort1, LocalRtpAddress1, remotePort1, RemoteRtpAddress1,
                        localPort2, LocalRtpAddress2, remotePort2, RemoteRtpAddress2
                        );
                }
            });
        }

        void StopRtpProxies()
        {
            StaticObjects.Processor.Enqueue(() =>
            {
                // Each proxy is destroyed before its COM reference is released. The list is
                // cleared afterwards so that a later stop does not touch released objects.
                foreach (var x in _rtpProxies)
                {
                    x.Destroy();
                    Marshal.ReleaseComObject(x);
                }
                _rtpProxies.Clear();
            });
        }

    }
}
