/*
 * Hosts one or more SMPP listeners, authenticates the clients that connect and bind, and moves SMS
 * between them and the rest of the module. SmppServers reads a semicolon-separated port list from
 * settings and builds one SmppServerS3 per port; each wraps an SmppServer and wires its connect,
 * bind, submit and submit-multi events. A bind that passes every check stores the matching Esme in
 * the client's UserDataAsv, which submits and outgoing lookups read back later. Outgoing SMS go to
 * the first bound client that matches by system id, or by tenant and ESME id. They are sent as
 * deliver_sm and recorded in the CDR, and the result is reported by queueing a callback on the
 * module's SSK thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Solsanex.SMPP;
using Solsanex.SMPP.Builders;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.PDU;

namespace SeldaLix.SMPP
{
    public class SmppServers : IDisposable
    {
        /// <summary>
        /// Holds one entry per port that started; ports that failed to parse or start are left out.
        /// </summary>
        private readonly List<SmppServerS3> _servers = new List<SmppServerS3>();

        /// <summary>
        /// Semicolon-separated list read from settings, with "2755" passed as the default.
        /// </summary>
        public string LocalSmppPortsStr
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.LocalSmppPorts, "2755"); }
        }

        public SmppServers()
        {
            // Listeners start as soon as the object is built.
            Start();
        }

        private void Start()
        {
            // An empty or missing address makes every listener bind to IPAddress.Any.
            var localAddressStr = StaticObjects.GetSettingsStringValue(SettingsNames.LocalSmppAddress);
            var localPortsStr = LocalSmppPortsStr;
            if (!String.IsNullOrEmpty(localPortsStr))
            {
                // For example "2755;2756" yields two listeners. An entry that Int32.Parse rejects,
                // such as the empty one after a trailing ';', throws and is logged, and the loop
                // moves on to the next port.
                var ports = localPortsStr.Split(';');
                foreach (var portStr in ports)
                {
                    try
                    {
                        _servers.Add(new SmppServerS3(Int32.Parse(portStr), localAddressStr));
                    }
                    catch(Exception err)
                    {
                        Logs.OnException(err, null, null, true);
                    }
                }
            }
        }

        public void Restart()
        {
            // Dispose stops and clears every listener, so Start rebuilds the list from current
            // settings without duplicate entries.
            Dispose();
            Start();
        }

        public void Dispose()
        {
            try
            {
                foreach (var smppServerS3 in _servers)
                {
                    smppServerS3.Dispose();
                }
                _servers.Clear();
            }
            catch (Exception err)
            {
                Logs.OnException(err, null, null, true);
            }
        }

        public void SendSms(string systemId, Sms sms, Action submitCallback)
        {
            // Returns without waiting. submitCallback is queued once delivery was attempted, or
            // with the error in sms.TxError when no client is bound.
            OnFaultedEnqueue(SendSmsAsync(systemId, sms, submitCallback), sms, submitCallback);
        }

        public void SendSmsByEsmeId(string tenantId, string esmeId, Sms sms, Action submitCallback)
        {
            OnFaultedEnqueue(SendSmsByEsmeIdAsync(tenantId, esmeId, sms, submitCallback), sms, submitCallback);
        }

        /// <summary>
        /// Runs only when the task faults, such as when no bound client matched. Errors during
        /// delivery are caught inside SendSmsAsync, which then enqueues the callback itself, so the
        /// callback is queued once either way.
        /// </summary>
        private static void OnFaultedEnqueue(Task task, Sms sms, Action cb)
        {
            task.ContinueWith(t =>
            {
                // t.Exception is an AggregateException, and its InnerException is what the async
                // method threw, for example the CallXmlException for a missing client.
                sms.TxError = t.Exception.InnerException;
                SmppModule.Instance.EnqueueInSSKThread(cb);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Scans the connected clients of every listener and picks the first bound one whose Esme,
        /// attached at bind time, has both the given EsmeId and TenantId. Throws when none matches,
        /// and that error reaches the caller's callback through OnFaultedEnqueue.
        /// </summary>
        private async Task SendSmsByEsmeIdAsync(string tenantId, string esmeId, Sms sms, Action cb_sskthread)
        {
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, ">>SmppServers.SendSmsByEsmeIdAsync(tenantId={0},esmeId={1})", (object)tenantId, (object)esmeId);
            foreach (var smppServerS3 in _servers)
            {
                foreach (var connectedClient in smppServerS3.Server.ConnectedClients)
                {
                    if (connectedClient.Status == ConnectionStatus.Bound)
                    {
                        var esme = (Esme) connectedClient.UserDataAsv;
                        if (esme != null && esme.EsmeId == esmeId && esme.TenantId == tenantId)
                        {
                            await SendSmsAsync(connectedClient, sms, cb_sskthread);
                            return;
                        }
                    }
                }
            }
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, "@SmppServers.SendSmsByEsmeIdAsync(esmeId={0}) no connected client found", (object) esmeId);
            throw new CallXml.CallXmlException("no connected SMPP client found by esmeId=" + esmeId + " tenantId=" + tenantId);
        }

        /// <summary>
        /// Uses the same scan as SendSmsByEsmeIdAsync but matches on the system id the client bound
        /// with. When several connections share a system id, the first one found gets the message.
        /// </summary>
        private async Task SendSmsAsync(string systemId, Sms sms, Action cb_sskthread)
        {
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, ">>SmppServers.SendSmsAsync(systemId={0})", (object)systemId);
            foreach (var smppServerS3 in _servers)
            {
                foreach (var connectedClient in smppServerS3.Server.ConnectedClients)
                {
                    if (connectedClient.Status == ConnectionStatus.Bound && connectedClient.SystemID == systemId)
                    {
                        await SendSmsAsync(connectedClient, sms, cb_sskthread);
                        return;
                    }
                }
            }
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, "@SmppServers.SendSmsAsync(systemId={0}) no connected client found", (object) systemId);
            throw new CallXml.CallXmlException("no connected SMPP client found by systemId="+systemId);

        }

        /// <summary>
        /// The SMS is recorded in the CDR before sending, so it appears there even if delivery
        /// fails. Any failure inside the try, from the coding lookup to a wrong response count,
        /// goes into sms.TxError instead of faulting the task. The callback is then queued
        /// afterwards.
        /// </summary>
        private async Task SendSmsAsync(SmppServerClient connectedClient, Sms sms, Action cb_sskthread)
        {
            sms.Esme = (Esme) connectedClient.UserDataAsv;
            SmppModule.Instance.Cdr.OnSendingSms(sms);

            try
            {
                var dataCoding = SmppConnectionS3.GetDataCoding(sms.CodingStr);

                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "sending SMS {0} text='{1}' coding='{2}' source='{3}' destination='{4}'", (object) sms, (object) sms.Text, (object) sms.CodingStr, (object) sms.Source, (object) sms.Destination);
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, ">> connectedClient.DeliverAsync() remoteEndpoint={0}", (object) connectedClient.RemoteEndPoint);

                // Times the deliver_sm round trip up to its response, and the milliseconds are
                // passed to sms.OnMeasuredResponseDelay.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var resp = await connectedClient.DeliverAsync(SMS.ForDeliver()
                    .From(new SmeAddress(sms.Source, (AddressTON) sms.SourceTON, (AddressNPI) sms.SourceNPI))
                    .To(new SmeAddress(sms.Destination, (AddressTON) sms.DestinationTON,
                        (AddressNPI) sms.DestinationNPI))
                    .Coding(dataCoding)
                    .Text(sms.Text));
                var ms = sw.Elapsed.TotalMilliseconds;

                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, "<< connectedClient.DeliverAsync()");
                // Single throws unless exactly one response came back; that exception is caught
                // below and stored in TxError.
                var onlyResp = resp.Single();
                sms.TxCommandStatus = onlyResp.Header.Status;
                sms.OnMeasuredResponseDelay(ms);
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, "TxCommandStatus={0}", (object) onlyResp.Header.Status);
                // A status other than ESME_ROK leaves TxSucceeded false, while TxCommandStatus
                // still records the code.
                if (onlyResp.Header.Status == CommandStatus.ESME_ROK)
                {
                    sms.TxSucceeded = true;
                }
            }
            catch (Exception e)
            {
                sms.TxError = e;
            }

            SmppModule.Instance.EnqueueInSSKThread(cb_sskthread);
        }

        /// <summary>
        /// Counts across all listeners, so connections of one system id on different ports add up.
        /// The bind handler uses this count for its connection limit.
        /// </summary>
        public List<SmppServerClient> GetBoundConnectedClients(string systemId)
        {
            var boundClients = new List<SmppServerClient>();
            foreach (var smppServerS3 in _servers)
            {
                foreach (var connectedClient in smppServerS3.Server.ConnectedClients)
                {
                    if(connectedClient.SystemID == systemId)
                    if (connectedClient.Status == ConnectionStatus.Bound)
                    {
                        boundClients.Add(connectedClient);
                    }
                }
            }
            return boundClients;
        }
    }

    /// <summary>
    /// Wraps one SmppServer on a single endpoint and holds the handlers that admit connections,
    /// authenticate binds and take in submitted messages.
    /// </summary>
    public class SmppServerS3 : IDisposable
    {
        public SmppServer Server;

        public SmppServerS3(int localPort, string localAddressStr)
        {
            var localAddress = IPAddress.Any;
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "starting SMPP server at {0}:{1}", (object) localAddressStr, (object) localPort);
            if (!String.IsNullOrEmpty(localAddressStr))
            {
                // IPAddress.Parse throws on an invalid string, and SmppServers.Start then logs the
                // error and skips this listener.
                localAddress = IPAddress.Parse(localAddressStr);
            }
            Server = new SmppServer(new IPEndPoint(localAddress, localPort));
            Server.evClientConnected += server_evClientConnected;
            Server.evClientBind += OnSmppClientBinding;
            Server.evClientSubmitSm += server_evClientSubmitSm;
            Server.evClientSubmitMulti += server_evClientSubmitMulti;
            Server.evClientEnquireLink += ServerOnClientEnquireLink;
            Server.FirewallHandlerAsv = FirewallHandlerAsv;
            

            Server.ConnectionOptions.ServerCertificate = null;

            // Wait blocks the constructor until the listener has started. A start failure surfaces
            // here as an AggregateException, and the port is dropped.
            Server.StartAsync().Wait();
        }

        public void Dispose()
        {
            Server.StopAsync().Wait();
        }

        /// <summary>
        /// Accepts a connection when at least one ESME of any tenant either has no RemoteIpsStr or
        /// has one equal to the caller's address string. Which ESME the client becomes is decided
        /// later, at bind. For example, if one ESME is limited to one address and another has none,
        /// every address passes. Non-IP endpoints are refused.
        /// </summary>
        private bool FirewallHandlerAsv(EndPoint remoteEndpoint)
        {
            if (remoteEndpoint is IPEndPoint)
            {
                var ipEndpoint = (IPEndPoint) remoteEndpoint;
                var ipAddressStr = ipEndpoint.Address.ToString();

                Esme matchedEsme;
                // AcquireReaderLock throws ApplicationException if the lock isn't obtained within
                // 1000 ms, before the try, so no release is attempted.
                SmppModule.Instance.Esmes.EsmesLock.AcquireReaderLock(1000);
                try
                {
                    matchedEsme = SmppModule.Instance.Esmes.EsmesForAllTenants.FirstOrDefault(x =>
                        String.IsNullOrEmpty(x.RemoteIpsStr) || x.RemoteIpsStr == ipAddressStr);
                }
                finally
                {
                    SmppModule.Instance.Esmes.EsmesLock.ReleaseReaderLock();
                }

                if (matchedEsme == null)
                {
                    Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.FirewallHandlerAsv({0}) blocks incoming connection", (object) remoteEndpoint);
                    return false;
                }
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.FirewallHandlerAsv({0}) accepts incoming connection: ESME = {1}", (object) remoteEndpoint, (object) matchedEsme);
                return true;
            }
            return false;
        }

        private bool OnValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslpolicyerrors)
        {
            return sslpolicyerrors == SslPolicyErrors.None;
        }

        private void ServerOnClientEnquireLink(object sender, SmppServerClient client, EnquireLink data)
        {
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets the response status and returns:
        /// unknown system id, wrong source IP, disabled ESME, wrong password, then too many
        /// connections. Only a bind that passes all of them gets the Esme attached to
        /// client.UserDataAsv, which submits and outgoing routing rely on.
        /// </summary>
        private void OnSmppClientBinding(object sender, SmppServerClient client, Bind data)
        {
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, ">> SmppServerS3.OnSmppClientBinding() {0} systemId={1}", (object) client.RemoteEndPoint, (object) data.SystemId);

            Esme matchedEsme = null;
            SmppModule.Instance.Esmes.EsmesLock.AcquireReaderLock(1000);
            try
            {
                 matchedEsme = SmppModule.Instance.Esmes.EsmesForAllTenants.FirstOrDefault(x => x.SystemId == data.SystemId);
            }
            finally
            {
                SmppModule.Instance.Esmes.EsmesLock.ReleaseReaderLock();
            }

            if (matchedEsme == null)
            {
                data.Response.Header.Status = CommandStatus.ESME_RINVSYSID;
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.OnSmppClientBinding() {0} systemId={1} does not exist in config", (object) client.RemoteEndPoint, (object) data.SystemId);
                return;
            }

            if(!String.IsNullOrEmpty(matchedEsme.RemoteIpsStr))
            if (matchedEsme.RemoteIpsStr != ((IPEndPoint) client.RemoteEndPoint).Address.ToString())
            {
                data.Response.Header.Status = CommandStatus.ESME_RBINDFAIL;
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.OnSmppClientBinding() {0} systemId={1} connects from invalid IP address, must be from {2}", (object) client.RemoteEndPoint, (object) data.SystemId, (object) matchedEsme.RemoteIpsStr);
                return;
            }

            if (!matchedEsme.Enabled)
            {
                data.Response.Header.Status = CommandStatus.ESME_RBINDFAIL;
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.OnSmppClientBinding() {0} systemId={1} ESME is disabled", (object) client.RemoteEndPoint, (object) data.SystemId);
                return;
            }

            if (data.Password != matchedEsme.Password)
            {
                data.Response.Header.Status = CommandStatus.ESME_RINVPASWD;
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.OnSmppClientBinding() {0} systemId={1} binds with invalid password", (object) client.RemoteEndPoint, (object) data.SystemId);
                return;
            }

            var otherBoundClients = SmppModule.Instance.SmppServers.GetBoundConnectedClients(data.SystemId);
            // Compares the bound clients already found for this system id with MaxConnections. For
            // example, with MaxConnections 2 the bind is refused once three are bound.
            if (otherBoundClients.Count > matchedEsme.MaxConnections)
            {
                data.Response.Header.Status = CommandStatus.ESME_RALYBND;
                Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "<< SmppServerS3.OnSmppClientBinding() {0} systemId={1} too many binds (more than {2})", (object) client.RemoteEndPoint, (object) data.SystemId, (object) matchedEsme.MaxConnections);
                // Not awaited, so the handler returns at once with ESME_RALYBND set, and the
                // connection is closed five seconds later.
                DisconnectIn(client, TimeSpan.FromSeconds(5));
                return;
            }

            client.UserDataAsv = matchedEsme;
        }

        private async Task DisconnectIn(SmppServerClient client, TimeSpan delay)
        {
            await Task.Delay(delay);
            await client.DisconnectAsync();
        }

        private void server_evClientConnected(object sender, SmppServerClient client)
        {
            // Registered for each connection before any submit, so GetMessageText decodes Class1
            // data coding as packed GSM.
            client.EncodingMapper.MapEncoding(DataCodings.Class1, new GSMPackedEncoding());
        }

        private void server_evClientSubmitSm(object sender, SmppServerClient client, SubmitSm data)
        {
            // The generated id goes back to the client in the submit response and is also the Sms
            // MessageId, which links the CDR entry to it.
            data.Response.MessageId = Guid.NewGuid().ToString();

            // UserDataAsv holds the Esme only after a bind that passed every check.
            var esme = (Esme) client.UserDataAsv;
            var sms = new Sms
            {
                InOrOut = true,
                MessageId = data.Response.MessageId,
                TenantId = esme.TenantId,
                Esme = esme,
                EsmeClient = client,
                SubmitSmData = data,
                Source = data.SourceAddress.Address,
                SourceNPI = (byte)data.SourceAddress.NPI,
                SourceTON = (byte)data.SourceAddress.TON,
                Destination = data.DestinationAddress.Address,
                DestinationNPI = (byte)data.DestinationAddress.NPI,
                DestinationTON = (byte)data.DestinationAddress.TON,
                Text = data.GetMessageText(client.EncodingMapper)
            };
            // Records the message and passes it on to SmppModule.
            SmppModule.Instance.Cdr.OnReceivedSms(sms);
        }

        private void server_evClientSubmitMulti(object sender, SmppServerClient client, SubmitMulti data)
        {
            // No Sms is created here. When RegisteredDelivery is 1, a receipt reporting Delivered
            // is delivered back to the same client, addressed to the first destination and holding
            // at most the first 20 characters of the text.
            if (data.RegisteredDelivery == 1)
            {
                var destinationAddress = data.DestinationAddresses[0] as SmeAddress;
                var messageText = data.GetMessageText(client.EncodingMapper);

                // Task.Run starts the delivery without waiting, so the handler returns first.
                Task.Run(() => client.DeliverAsync(SMS.ForDeliver()
                    .From(data.SourceAddress)
                    .To(destinationAddress)
                    .Coding(data.DataCoding)
                    .Receipt(new Receipt
                    {
                        DoneDate = DateTime.Now,
                        State = MessageState.Delivered,
                        MessageId = data.Response.MessageId,
                        ErrorCode = "0",
                        SubmitDate = DateTime.Now,
                        Text = messageText.Substring(0, Math.Min(20, messageText.Length))
                    })));
            }
        }
    }
}
