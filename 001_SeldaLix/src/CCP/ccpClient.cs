/*
 * Keeps a UDP client attached to one server from a configured list and reports to it. Construction
 * fires a hello that resolves the server address, follows UseAnotherServer redirects and stores
 * the reply. After that, the base class's 100 ms timer sends pings and, once a connection has
 * stayed silent past the idle period, moves to the next server with a fresh socket. Replies to the
 * client's requests, incoming pings and handled bye requests refresh _latestServerActivityTime,
 * which the timer reads. Requests go through the base class's SendRequestAsync, responses through
 * SendResponse, and ReinitializeSocket can replace the socket mid-session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using SeldaLix;
using SeldaLix.AppEngine;
using SeldaLix.Vision;

namespace SeldaLix.CCP
{
    /// <summary>
    /// Client side of the CCP host: the endpoint and timing fields below are written during hello,
    /// ping and bye handling on tasks and the receiver thread, and read by the main-thread timer.
    /// </summary>
    class CcpClient: CcpHost
    {
        private readonly CcpClientConfiguration _configuration;
        /// <summary>
        /// Index into _configuration.Servers of the configured server in use;
        /// SendHelloToNextServerAsync advances it modulo the list length, and redirects leave it
        /// unchanged.
        /// </summary>
        private int _currentServerIndex = 0;

        /// <summary>
        /// Null until a hello response has been decoded, and reset to null at the start of each
        /// hello attempt.
        /// </summary>
        public bool? ServerRequestsRawMeasurements => _currentServerHelloResponse?.RequestRawMeasurements;

        public CcpClient(
            VisionChannel visionChannel,
            CcpClientConfiguration configuration
        ): base(
            visionChannel,
            configuration
        )
        {
            // Stored before the hello starts because SendHelloAsync reads the server list from it;
            // the hello is not awaited, so the constructor returns while resolution and the
            // request are still running.
            _configuration = configuration;
            SendHelloAsync(reinitializeSocket: false, customServerEpNullable: null);
        }

        /// <summary>
        /// Fixed for the object's lifetime, so every hello this instance sends, including those
        /// after redirects and rotations, carries the same ID.
        /// </summary>
        private readonly Guid _instanceId = Guid.NewGuid();
        private IPEndPoint _currentServerEP;
        private CcpHelloResponsePacket _currentServerHelloResponse;
        /// <summary>
        /// Times are offsets from the base class stopwatch (TimeNow), not wall-clock times; null
        /// means no reply has arrived since the last hello started.
        /// </summary>
        private TimeSpan? _latestServerActivityTime = null;
        /// <summary>
        /// Set when a hello attempt starts; the idle check measures from here, so each new attempt
        /// gets a full idle period before the next rotation.
        /// </summary>
        private TimeSpan? _connectionInitializationTime = null;
        /// <summary>
        /// Null makes the timer send a ping on its first tick after a hello response is stored.
        /// </summary>
        private TimeSpan? _lastTimeSentPing;


        /// <summary>
        /// sends hello to the server and awaits response
        /// </summary>
        /// <param name="customServerEpNullable">if set, the server will be contacted on this endpoint
        /// instead of the one from the configuration.</param>
        /// 
        private async Task SendHelloAsync(
            bool reinitializeSocket = false,
            IPEndPoint customServerEpNullable = null
        )
        {
            // Checked outside the try, so a missing environment ends this attempt with an
            // exception in the returned task and does not rotate servers.
            if (MiscProcedures.EnvironmentInfo == null)
            {
                throw new InvalidOperationException();
            }

            try
            {
                // Connection state is cleared first, so the timer neither pings nor counts
                // activity for the previous server while this attempt runs; these steps run
                // synchronously before the first await.
                _currentServerHelloResponse = null;
                _latestServerActivityTime = null;
                _lastTimeSentPing = null;
                _connectionInitializationTime = TimeNow;

                // Redirects, rotations and bye handling pass true; the constructor passes false
                // because the base constructor has just created the socket.
                if (reinitializeSocket)
                {
                    ReinitializeSocket();
                }

                byte[] requestDataBytes;
                byte[] responseDataBytes;

                // Resolution order: a redirect endpoint is used as given, an IP literal from the
                // configuration is used directly, and anything else goes through DNS.
                if (customServerEpNullable != null)
                {
                    _currentServerEP = customServerEpNullable;
                }
                else
                {
                    if (!IPAddress.TryParse(_configuration.Servers[_currentServerIndex].Item1, out IPAddress serverIPAddress))
                    {
                        // the configured address is a domain name
                        IPHostEntry hostEntry = await Dns.GetHostEntryAsync(_configuration.Servers[_currentServerIndex].Item1);

                        // find addresses of IPv4 type
                        List<IPAddress> ipv4Addresses = hostEntry.AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToList();

                        // select IPv4 address preferrably; if there are no IPv4 addresses, at least one IPv6 address will be used
                        _currentServerEP = new IPEndPoint(ipv4Addresses.Count != 0 ? ipv4Addresses[0] : hostEntry.AddressList[0], _configuration.Servers[_currentServerIndex].Item2);
                    }
                    else
                    {
                        // directly by IP
                        _currentServerEP = new IPEndPoint(serverIPAddress, _configuration.Servers[_currentServerIndex].Item2);
                    }
                }

                // Bytes 1 and 2 of the encoded packet are left zero here and filled with the
                // request sequence by SendRequestAsync.
                requestDataBytes = new CcpHelloRequestPacket
                {
                    EnvironmentInfo = MiscProcedures.EnvironmentInfo,
                    InstanceId = _instanceId,
                    ProductType = _configuration.ProductType,
                    SoftwareCompilationDateTimeUtc = MiscProcedures.CompilationDateTimeUtc,
                    Timestamp64 = MiscProcedures.DateTimeToInt64ticks(DateTime.Now)
                }.Encode();

                // Waits through the base class retransmissions; a CcpRequestTimeoutException after
                // RequestTimeoutMs (30000 ms by default) lands in the catch below.
                responseDataBytes = await SendRequestAsync(_currentServerEP, requestDataBytes);

                _currentServerHelloResponse = CcpHelloResponsePacket.Decode(responseDataBytes);

                // The nested call clears state and reinitializes the socket before contacting
                // RedirectToServerEP; it does not advance _currentServerIndex, so a later rotation
                // continues after the current configured entry.
                if (_currentServerHelloResponse.ResponseCode == CcpServerResponseCode.UseAnotherServer)
                {
                    await SendHelloAsync(reinitializeSocket: true, customServerEpNullable: _currentServerHelloResponse.RedirectToServerEP);
                }
                else if (_currentServerHelloResponse.ResponseCode == CcpServerResponseCode.OK_continueWithThisServer)
                {
                    _latestServerActivityTime = TimeNow;
                }
            }
            catch (Exception exc)
            {
                HandleException(exc);

                // On any failure the client rotates to the next configured server, wrapping
                // around, after a ping period; this goes on while every server keeps failing.
                await Task.Delay((int)_configuration.PingPeriodMs);
                SendHelloToNextServerAsync();
            }
        }
        /// <summary>
        /// Advances the index with wrap-around (with two servers, 0 goes to 1 and 1 back to 0),
        /// then starts a hello on a new socket; callers do not await it.
        /// </summary>
        private async Task SendHelloToNextServerAsync()
        {
            _currentServerIndex = (_currentServerIndex + 1) % _configuration.Servers.Count;
            await SendHelloAsync(reinitializeSocket: true);
        }


        /// <summary>
        /// Runs on the base class main thread about every 100 ms, after the pending-request sweep.
        /// </summary>
        protected override void OnMainThreadTimer100ms()
        {
            var now = TimeNow;
            if (_currentServerHelloResponse != null && _currentServerEP != null)
            {
                // With PingPeriodMs 3000, a ping goes out on the first tick after a response is
                // stored, then on the first tick more than 3000 ms after the previous ping; pings
                // are not awaited, so a slow reply does not hold the timer.
                if (!_lastTimeSentPing.HasValue || ((now - _lastTimeSentPing.Value).TotalMilliseconds > _configuration.PingPeriodMs))
                {
                    _lastTimeSentPing = now;
                    SendPingAsync();
                }
            }

            // Rotation needs both the attempt start and the last activity to be older than the
            // idle period. Example with 30000 ms: hello at 0 s and last pong at 10 s, so at 40.1 s
            // both checks pass; the new hello resets _connectionInitializationTime synchronously,
            // so the check cannot fire again for another 30 s.
            if (_connectionInitializationTime.HasValue && (now - _connectionInitializationTime.Value).TotalMilliseconds > _configuration.IdlePeriodBeforeReinitializationMs)
            {
                if (!_latestServerActivityTime.HasValue || ((now - _latestServerActivityTime.Value).TotalMilliseconds > _configuration.IdlePeriodBeforeReinitializationMs))
                {
                    SendHelloToNextServerAsync();
                }
            }
        }
        /// <summary>
        /// Any pong that decodes refreshes the activity time; a timeout stays inside this unawaited
        /// task, so missing pongs are caught by the idle check instead.
        /// </summary>
        private async Task SendPingAsync()
        {
            byte[] requestDataBytes;
            byte[] responseDataBytes;

            requestDataBytes = new CcpPingPacket
            {
            }.Encode();

            responseDataBytes = await SendRequestAsync(_currentServerEP, requestDataBytes);

            var response = CcpPongPacket.Decode(responseDataBytes);

            _latestServerActivityTime = TimeNow;
        }

        /// <summary>
        /// Runs from Dispose while the socket is still open; SendRequestAsync transmits once
        /// synchronously before its first await, so the bye goes out before this returns, and
        /// Dispose later fails its pending request with ObjectDisposedException.
        /// </summary>
        protected override void BeforeDisposing()
        {
            if (_currentServerEP != null)
            {
                var requestPacket = new CcpByeRequestPacket
                {
                };
                byte[] packetData = requestPacket.Encode();
                SendRequestAsync(_currentServerEP, packetData);
            }
        }

        protected override void ProcessRequest(
            IPEndPoint remoteEP,
            byte[] requestPacketData
        )
        {
            // Byte 0 carries the packet type, and types other than ping and bye are ignored; an
            // empty packet throws here and is logged by the receiver loop.
            PacketTypes requestType = (PacketTypes)requestPacketData[0];

            switch (requestType)
            {
                // A server-initiated ping is answered with a pong that reuses bytes 1 and 2, the
                // server's request sequence, so the reply can match the server's pending request;
                // receiving it also counts as server activity.
                case PacketTypes.CcpPing:
                    {
                        var requestPacket = CcpPingPacket.Decode(requestPacketData);
                        {
                            var responsePacket = new CcpPongPacket
                            {
                            };
                            byte[] packetData = responsePacket.Encode();
                            // copy request ID
                            packetData[1] = requestPacketData[1];
                            packetData[2] = requestPacketData[2];
                            SendResponse(remoteEP, packetData);
                        }
                        _latestServerActivityTime = TimeNow;
                        break;
                    }


                case PacketTypes.CcpByeRequest:
                    {
                        // bye requests are accepted only from the server this client is currently connected to
                        IPEndPoint currentServerEP = _currentServerEP;
                        if (currentServerEP == null || remoteEP == null || !currentServerEP.Equals(remoteEP))
                        {
                            break;
                        }
                        var requestPacket = CcpByeRequestPacket.Decode(requestPacketData);
                        {
                            var responsePacket = new CcpByeResponsePacket
                            {
                            };
                            byte[] packetData = responsePacket.Encode();
                            // copy request ID
                            packetData[1] = requestPacketData[1];
                            packetData[2] = requestPacketData[2];
                            SendResponse(remoteEP, packetData);
                        }
                        // The response is sent before this call because the new hello disposes the
                        // current socket; a bye without the redirect flag decodes to a null
                        // endpoint, so the hello uses the configured server at the current index.
                        SendHelloAsync(reinitializeSocket: true, customServerEpNullable: requestPacket.RedirectToServerEP);
                        break;
                    }
            }
        }

        /// <summary>
        /// Sends one measurement to the current server and waits for the ack, which also counts as
        /// server activity; a timeout surfaces as CcpRequestTimeoutException from the returned
        /// task.
        /// </summary>
        internal async Task SendRawMeasurementAsync(Measurement m)
        {
            WriteToLog_higherLevelDetail($">> SendRawMeasurementAsync(RxPacketLoss={m.RxPacketLoss}, TxPacketLoss={m.TxPacketLoss})");

            var requestPacket = new CcpRawMeasurementReportPacket
            {
                Measurement = m
            };

            byte[] packetData = requestPacket.Encode();
            byte[] responseData = await SendRequestAsync(_currentServerEP, packetData);
            var responsePacket = CcpRawMeasurementReportAckPacket.Decode(responseData);

            WriteToLog_higherLevelDetail($"<< SendRawMeasurementAsync(): received {nameof(CcpRawMeasurementReportAckPacket)}");
            _latestServerActivityTime = TimeNow;
        }
    }

    /// <summary>
    /// The server list is read from settings once, in the constructor; the timing fields keep their
    /// defaults unless changed afterwards.
    /// </summary>
    class CcpClientConfiguration: CcpHostConfiguration
    {
        public readonly CcpProductType ProductType;
        public readonly List<(string, UInt16)> Servers;
        /// <summary>
        /// Interval between pings, and also the wait before trying the next server after a failed
        /// hello.
        /// </summary>
        public float PingPeriodMs = 3000f;
        /// <summary>
        /// Silence, measured both from the hello start and from the last reply, after which the
        /// client rotates servers.
        /// </summary>
        public float IdlePeriodBeforeReinitializationMs = 30000f;

        public CcpClientConfiguration(
            CcpProductType productType,
            Settings settings
        )
        {
            ProductType = productType;

            // A non-empty CenterHost gives a single server, using CenterPort or 15400 when
            // GetUInt16Value returns null; otherwise two built-in hosts on port 15400 are used and
            // rotation alternates between them.
            string hostStr = settings.GetValue(SettingsNames.CenterHost);

            if (!String.IsNullOrEmpty(hostStr))
            {
                Servers = new List<(string, UInt16)> {
                ( hostStr, settings.GetUInt16Value(SettingsNames.CenterPort) ?? (UInt16)15400 ),
            };
            }
            else
            {
                Servers = new List<(string, UInt16)> {
            ( "c1.center.example", (UInt16)15400 ),
            ( "c2.center.example", (UInt16)15400 ),
            };
            }
        }
    }
}
