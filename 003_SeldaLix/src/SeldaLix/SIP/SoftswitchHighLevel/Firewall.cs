/*
 * Keeps two per-address tables of suspicious activity and uses them to refuse traffic. Web
 * requests are tracked by failed password checks: OnBadPasswordRequest counts them,
 * GotRequestWithValidAuthentication clears the entry, and AllowRequest refuses an IP once its
 * count exceeds the setting. SIP hosts are tracked through 401 and 403 responses sent to INVITE or
 * REGISTER and through received requests that failed processing; OnTransmittedSipMessage and
 * OnProcessedReceivedSipRequestWithError update the counters, and OnReceivedSipMessage consults
 * the whitelist and the counters. Each table is pruned lazily inside its check method, at
 * intervals of 35% of its inactivity timeout, using timestamps from a private stopwatch. The web
 * table is guarded by locking the dictionary and the SIP table by a ReaderWriterLock.
 */
using SeldaLix;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using static SeldaLix.Softswitch.SipModule;
using WebServerLib;
using SeldaLix.VoipStatus;

namespace SeldaLix.SIP.SoftswitchHighLevel
{
    public class Firewall
    {

        /// <summary>
        /// A token in the SIP whitelist that expands to the IPs of originators and DID terminators;
        /// it is also the whitelist's default value.
        /// </summary>
        private const string OriginatorsIpsStr = "[originatorIps]";

        /// <summary>
        /// The cap applies to both tables. Once it is reached, hosts not yet present are not
        /// stored, so they can never reach a blocking threshold.
        /// </summary>
        private int MaxAttacksCountInTable = 10000;

        /// <summary>
        /// Monotonic clock; every stored time is the time elapsed since this firewall was created,
        /// so it is unaffected by wall-clock changes.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// With the default 48 h timeout the web table is scanned at most every 16.8 h.
        /// </summary>
        private TimeSpan WebAttacksTableMaintenancePeriod { get { return TimeSpan.FromHours(BadPasswordWebRequestsCountResetTimeoutH * 0.35); } }
        /// <summary>
        /// Starts at zero, so the first cleanup happens once uptime exceeds one maintenance period.
        /// </summary>
        private TimeSpan _lastWebAttacksCleanTime = TimeSpan.Zero;
        private Dictionary<string, PotentialWebAttackModel> _webAttacks = new Dictionary<string, PotentialWebAttackModel>();

        #region settings fields
        /// <summary>
        /// Hours without a bad password request after which an IP's web entry is dropped; the
        /// default is 48, and stored values are clamped to the range 0.01 to 1000.
        /// </summary>
        public double BadPasswordWebRequestsCountResetTimeoutH
        {
            get { return StaticObjects.GetSettingsDoubleValueNullable(SettingsNames.FirewallWebBadPasswordRequestsCountResetTimeoutH) ?? 48; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 0.01) value = 0.01;
                if (value > 1000) value = 1000;
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallWebBadPasswordRequestsCountResetTimeoutH, ((double?)value).ToStringEx());
            }
        }
        /// <summary>
        /// AllowRequest compares with "&gt;", so with the default of 20 an IP is refused after its
        /// 21st bad password request. Stored values are clamped to the range 1 to 1000.
        /// </summary>
        public int MaxNumberOfBadPasswordRequestsToBlockWebAttack
        {
            get { return StaticObjects.GetSettingsIntValueNullable(SettingsNames.FirewallWebMaxNumberOfBadPasswordRequestsToBlockAttack) ?? 20; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 1000) value = 1000;
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallWebMaxNumberOfBadPasswordRequestsToBlockAttack, value + "");
            }
        }
        internal TimeSpan Now { get { return _sw.Elapsed; } }

        /// <summary>
        /// Web filtering is on unless the setting is stored as 0.
        /// </summary>
        public bool FirewallWebIsEnabled
        {
            get { return StaticObjects.GetSettingsIntValue(SettingsNames.FirewallWebIsEnabled, 1) != 0; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallWebIsEnabled, value ? "1" : "0");
            }
        }

        /// <summary>
        /// Entries are separated by ';' or line breaks and compared as exact strings with the
        /// remote IP text. The default is empty.
        /// </summary>
        public string AllowedWebIpMasksStr
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.FirewallWebAllowedIps, ""); }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallWebAllowedIps, value);
            }
        }
        #endregion

        /// <summary>
        /// Returns false only when web filtering is enabled, the IP is neither the literal loopback
        /// string nor whitelisted, and its bad password count is above the threshold. In every
        /// other case the request is allowed. Cleanup runs first, so a stale entry cannot block.
        /// </summary>
        public bool AllowRequest(IHttpRequest request)
        {
            if (FirewallWebIsEnabled)
            {
                var remoteIp = request.RemoteEndPoint.Address.ToString();
                lock (_webAttacks)
                {
                    var now = Now;

                    //periodic table cleanup
                    if (now - _lastWebAttacksCleanTime > WebAttacksTableMaintenancePeriod)
                    {
                        // The timestamp is updated before scanning, so the next scan waits a full
                        // period.
                        _lastWebAttacksCleanTime = now;

                        // For example, with a 48 h timeout and Now at 100 h, entries last seen
                        // before 52 h are dropped.
                        var cutoffTime = now.Subtract(TimeSpan.FromHours(BadPasswordWebRequestsCountResetTimeoutH));
                        // IPs are collected first because removing entries while enumerating
                        // Values would throw.
                        var ipsToRemoveFromTable = new List<string>();
                        foreach (var item in _webAttacks.Values)
                        {
                            if (item.LastRequestTime < cutoffTime)
                            {
                                ipsToRemoveFromTable.Add(item.RemoteIp);
                            }
                        }
                        foreach (var ip in ipsToRemoveFromTable)
                        {
                            _webAttacks.Remove(ip);
                        }
                    }

                    //always allow local requests
                    if (remoteIp == "127.0.0.1")
                    {
                        return true;
                    }

                    //check white list
                    foreach (var mask in AllowedWebIpMasksStr.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (mask == remoteIp)
                        {
                            return true;
                        }
                    }

                    //check block list
                    PotentialWebAttackModel a;
                    // An IP with no entry is always allowed.
                    if (_webAttacks.TryGetValue(remoteIp, out a) && a.NumberOfBadPasswordRequests > MaxNumberOfBadPasswordRequestsToBlockWebAttack)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the entries under the lock, so callers enumerate the copy without holding the
        /// lock; the model objects themselves are shared.
        /// </summary>
        public List<PotentialWebAttackModel> WebAttacksForWebUI
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                List<PotentialWebAttackModel> res;
                lock (_webAttacks)
                {
                    res = _webAttacks.Values.ToList();
                }
                return res;
            }
        }

        /// <summary>
        /// Increments the IP's count and refreshes its time, or adds it with a count of 1. When the
        /// table is full a new IP is silently not tracked.
        /// </summary>
        public void OnBadPasswordRequest(IHttpRequest request)
        {
            if (FirewallWebIsEnabled)
            {
                var remoteIp = request.RemoteEndPoint.Address.ToString();
                lock (_webAttacks)
                {
                    //update web attack table
                    PotentialWebAttackModel a;
                    if (_webAttacks.TryGetValue(remoteIp, out a))
                    {
                        a.NumberOfBadPasswordRequests = a.NumberOfBadPasswordRequests + 1;
                        a.LastRequestTime = Now;
                    }
                    else
                    {
                        if (_webAttacks.Count < MaxAttacksCountInTable) _webAttacks.Add(remoteIp, new PotentialWebAttackModel(this) { RemoteIp = remoteIp, NumberOfBadPasswordRequests = 1, LastRequestTime = Now });
                    }
                }
            }
        }

        /// <summary>
        /// One successful authentication removes the IP's entry, resetting its count to zero.
        /// </summary>
        public void GotRequestWithValidAuthentication(IHttpRequest request)
        {
            if (FirewallWebIsEnabled)
            {
                var remoteIp = request.RemoteEndPoint.Address.ToString();
                lock (_webAttacks) _webAttacks.Remove(remoteIp);
            }
        }

        internal void Remove(PotentialWebAttackModel a)
        {
            lock(_webAttacks) _webAttacks.Remove(a.RemoteIp);
        }

        #region SIP

        /// <summary>
        /// 35% of the SIP inactivity timeout; with the default 48 h this is 16.8 h.
        /// </summary>
        private TimeSpan SipAttacksTableMaintenancePeriod { get { return TimeSpan.FromHours(PotentialSipAttackInactivityTimeoutH * 0.35); } }

        #region settings fields

        /// <summary>
        /// Hours without activity after which a SIP host's entry is dropped; the default is 48, and
        /// stored values are clamped to the range 0.01 to 1000.
        /// </summary>
        public double PotentialSipAttackInactivityTimeoutH
        {
            get { return StaticObjects.GetSettingsDoubleValueNullable(SettingsNames.FirewallSipPotentialAttackInactivityTimeoutH) ?? 48; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 0.01) value = 0.01;
                if (value > 1000) value = 1000;
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallSipPotentialAttackInactivityTimeoutH, ((double?)value).ToStringEx());
            }
        }
        /// <summary>
        /// OnReceivedSipMessage compares with "&gt;=", so with the default of 20 a host is refused
        /// once 20 such 401 responses are recorded. Stored values are clamped to the range 1 to
        /// 1000.
        /// </summary>
        public int MaxNumberOf401ResponsesToBlockSipAttack
        {
            get { return StaticObjects.GetSettingsIntValueNullable(SettingsNames.FirewallSipMaxNumberOf401ResponsesToBlockAttack) ?? 20; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 1000) value = 1000;
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallSipMaxNumberOf401ResponsesToBlockAttack, value + "");
            }
        }
        /// <summary>
        /// Same rule as the 401 limit, applied to 403 responses; the default is 20 and stored
        /// values are clamped to the range 1 to 1000.
        /// </summary>
        public int MaxNumberOf403ResponsesToBlockSipAttack
        {
            get { return StaticObjects.GetSettingsIntValueNullable(SettingsNames.FirewallSipMaxNumberOf403ResponsesToBlockAttack) ?? 20; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 1000) value = 1000;
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallSipMaxNumberOf403ResponsesToBlockAttack, value + "");
            }
        }

        /// <summary>
        /// Fixed at 1, so a single erroneous request recorded for a host blocks it.
        /// </summary>
        public int MaxNumberOfErroneousRequestsToBlockSipAttack { get { return 1; } }

        #endregion

        /// <summary>
        /// Readers are the check path, the lookup in GetSipAttack and the UI snapshot, while
        /// writers create and remove entries. Each acquire waits up to 10000 ms and throws
        /// ApplicationException on timeout.
        /// </summary>
        private ReaderWriterLock _sipAttacksLock = new ReaderWriterLock();
        private Dictionary<string, PotentialSipAttackModel> _sipAttacks = new Dictionary<string, PotentialSipAttackModel>();
        private TimeSpan _lastSipAttacksCleanTime = TimeSpan.Zero;

        /// <summary>
        /// Snapshots the entries under the reader lock, then sorts by latest activity, newest
        /// first, after the lock is released.
        /// </summary>
        public List<PotentialSipAttackModel> SipAttacksForWebUI
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                List<PotentialSipAttackModel> res;
                _sipAttacksLock.AcquireReaderLock(10000);
                try
                {
                    res = _sipAttacks.Values.ToList();
                }
                finally
                {
                    _sipAttacksLock.ReleaseReaderLock();
                }
                return res.OrderByDescending(x => x.LatestActivityTime).ToList();
            }
        }

        internal void Remove(PotentialSipAttackModel a)
        {
            _sipAttacksLock.AcquireWriterLock(10000);
            try
            {
                // Entries are keyed by remote host, so removing by the model's RemoteHost drops
                // the same entry RemoveSipAttack would.
                _sipAttacks.Remove(a.RemoteHost);
            }
            finally
            {
                _sipAttacksLock.ReleaseWriterLock();
            }
        }

        internal void RemoveSipAttack(string remoteHost)
        {
            _sipAttacksLock.AcquireWriterLock(10000);
            try
            {
                _sipAttacks.Remove(remoteHost);
            }
            finally
            {
                _sipAttacksLock.ReleaseWriterLock();
            }
        }

        #region settings fields
        /// <summary>
        /// SIP filtering is off unless the setting is stored as a non-zero value.
        /// </summary>
        public bool FirewallSipIsEnabled
        {
            get { return StaticObjects.GetSettingsIntValue(SettingsNames.FirewallSipIsEnabled, 0) != 0; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallSipIsEnabled, value ? "1" : "0");
            }
        }

        /// <summary>
        /// When unset, the whitelist is the originator token alone, so only originator and DID
        /// terminator IPs bypass the counters.
        /// </summary>
        public string AllowedSipIpMasksStr
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.FirewallSipAllowedIps, OriginatorsIpsStr); }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.FirewallSipAllowedIps, value);
            }
        }

        /// <summary>
        /// The result when a message matched no whitelist entry and no blocking rule.
        /// </summary>
        public bool AllowSipRequestsByDefault { get { return true; } }
        #endregion

        /// <summary>
        /// false: ignore the packet (blocked remote host)
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool OnReceivedSipMessage(Message message)
        {
            // Any exception is logged and the message is allowed through the final return. The
            // message is also allowed when SIP filtering is disabled.
            try
            {
                if (FirewallSipIsEnabled)
                {
                    var now = Now;

                    //periodic table cleanup
                    if (now - _lastSipAttacksCleanTime > SipAttacksTableMaintenancePeriod)
                    {
                        // Cleanup errors are logged here so that the whitelist and counter checks
                        // still run for this message.
                        try
                        {
                            _lastSipAttacksCleanTime = now;

                            // Entries whose latest activity is older than the timeout are dropped;
                            // for example, with 48 h and Now at 60 h, anything last active before
                            // 12 h is removed.
                            var cutoffTime = now.Subtract(TimeSpan.FromHours(PotentialSipAttackInactivityTimeoutH));
                            var ipsToRemoveFromTable = new List<string>();
                            // Stale hosts are collected under the reader lock, and the writer lock
                            // is taken only when something must be removed, so concurrent checks
                            // are not blocked otherwise.
                            _sipAttacksLock.AcquireReaderLock(10000);
                            try
                            {
                                foreach (var item in _sipAttacks.Values)
                                {
                                    if (item.LatestActivityTime < cutoffTime)
                                    {
                                        ipsToRemoveFromTable.Add(item.RemoteHost);
                                    }
                                }
                            }
                            finally
                            {
                                _sipAttacksLock.ReleaseReaderLock();
                            }
                            if (ipsToRemoveFromTable.Count > 0)
                            {
                                _sipAttacksLock.AcquireWriterLock(10000);
                                try
                                {
                                    foreach (var ip in ipsToRemoveFromTable)
                                    {
                                        _sipAttacks.Remove(ip);
                                    }
                                }
                                finally
                                {
                                    _sipAttacksLock.ReleaseWriterLock();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, null, true);
                        }
                    }

                    //check the whitelist first
                    foreach (var mask in AllowedSipIpMasksStr.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A plain entry must equal the remote host text exactly.
                        if (mask == message.remoteHost)
                        {
                            return true;
                        }

                        // The token matches an originator only if it is enabled, is authorised by
                        // IP rather than by user name and password, and lists this host among its
                        // IPs. It otherwise falls through to the DID terminator check.
                        if (mask == OriginatorsIpsStr)
                        {
                            var originators = MainViewModel.Instance.Originators;
                            lock (originators.OriginatorsForAllTenants)
                            {
                                foreach (var x in originators.OriginatorsForAllTenants)
                                {
                                    if (x.Enabled && !x.AuthorizeByUserAndPassword && x.AuthIpAddressesArr.Contains(message.remoteHost))
                                    {
                                        if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Debug, "firewall passed sip request id='{0}' from {1}: whitelisted by originator {2}", message.callId, message.remoteHost, x);
                                        return true;
                                    }
                                }
                            }

                            //check DID terminator IPs
                            var dids = MainViewModel.Instance.DIDs;
                            if (dids != null) //null while loading
                            {
                                if (dids.AuthorizeTeminatorIpAtFirewall(message.remoteHost))
                                {
                                    if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Debug, "firewall passed sip request id='{0}' from {1}: whitelisted by DID terminator IP", message.callId, message.remoteHost);
                                    return true;
                                }
                            }
                        }
                    }

                    //check potential attack table
                    _sipAttacksLock.AcquireReaderLock(10000);
                    try
                    {
                        PotentialSipAttackModel a;
                        if (_sipAttacks.TryGetValue(message.remoteHost, out a))
                        {
                            // Keeps the raw text of the first packet received from a host after it
                            // entered the table.
                            if (a._firstRequestPacketData == null) a._firstRequestPacketData = message.message;
                            // The limits are checked in a fixed order (403, then 401, then
                            // erroneous requests), and the first one reached decides the log
                            // reason.
                            if (a._403InviteRegisterResponsesCount >= MaxNumberOf403ResponsesToBlockSipAttack)
                            {
                                //too many 403
                                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Debug, "firewall rejected sip request id='{0}' from {1}: MaxNumberOf403ResponsesToBlockSipAttack limit", message.callId, message.remoteHost);
                                return false;
                            }
                            if (a._401InviteRegisterResponsesCount >= MaxNumberOf401ResponsesToBlockSipAttack)
                            {
                                //too many 401
                                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Debug, "firewall rejected sip request id='{0}' from {1}: MaxNumberOf401ResponsesToBlockSipAttack limit", message.callId, message.remoteHost);
                                return false;
                            }
                            if (a.ErroneousRequestsCount >= MaxNumberOfErroneousRequestsToBlockSipAttack)
                            {
                                //too many erroneous requests (the auth might be off, but we need to block the host)
                                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Debug, "firewall rejected sip request id='{0}' from {1}: MaxNumberOfErroneousRequestsToBlockSipAttack limit", message.callId, message.remoteHost);
                                return false;
                            }
                        }
                    }
                    finally
                    {
                        _sipAttacksLock.ReleaseReaderLock();
                    }

                    //pass
                    return AllowSipRequestsByDefault;
                }
            }
            catch(Exception ex)
            {
                Logs.OnException(ex, null, null, true);
            }
            return true;
        }


        /// <summary>
        /// Looks the host up under the reader lock and, if create is set, re-checks under the
        /// writer lock so that two threads cannot both insert it. When the table is full it returns
        /// a new model that is not stored, so updates to it are lost. It returns null only when the
        /// host is absent and create is false.
        /// </summary>
        private PotentialSipAttackModel GetSipAttack(string remoteHost, bool create)
        {
            _sipAttacksLock.AcquireReaderLock(10000);
            try
            {
                PotentialSipAttackModel a;
                if (_sipAttacks.TryGetValue(remoteHost, out a))
                {
                    return a;
                }
            }
            finally
            {
                _sipAttacksLock.ReleaseReaderLock();
            }

            if (create)
            {
                _sipAttacksLock.AcquireWriterLock(10000);
                try
                {
                    PotentialSipAttackModel a;
                    if (_sipAttacks.TryGetValue(remoteHost, out a))
                    {
                        return a;
                    }
                    a = new PotentialSipAttackModel(this) { RemoteHost = remoteHost };
                    if (_sipAttacks.Count < MaxAttacksCountInTable) _sipAttacks.Add(remoteHost, a);
                    return a;
                }
                finally
                {
                    _sipAttacksLock.ReleaseWriterLock();
                }
            }
            return null;
        }

        public void OnTransmittedSipMessage(Message message)
        {
            try
            {
                if (FirewallSipIsEnabled)
                {
                    // For responses, the method tells which request they answer. For outgoing
                    // requests, the request line is compared instead.
                    if (!message.requestOrResponse) //response
                    {
                        if (message.method == "INVITE" || message.method == "REGISTER")
                        {
                            switch (message.statusCode)
                            {
                                case 401:
                                    {
                                        // The counter and times are updated on the returned model
                                        // after the lock has been released.
                                        var a = GetSipAttack(message.remoteHost, create: true);
                                        a._401InviteRegisterResponsesCount = a._401InviteRegisterResponsesCount + 1;
                                        var now = Now;
                                        a.Latest401InviteRegisterResponseTime = now;
                                        a.LatestActivityTime = now;
                                    }
                                    break;
                                case 403:
                                    {
                                        var a = GetSipAttack(message.remoteHost, create: true);
                                        a._403InviteRegisterResponsesCount = a._403InviteRegisterResponsesCount + 1;
                                        var now = Now;
                                        a.Latest403InviteRegisterResponseTime = now;
                                        a.LatestActivityTime = now;
                                    }
                                    break;
                                // Sending ringing, session progress or OK for an INVITE or
                                // REGISTER clears the host's entry and all its counters.
                                case 180:
                                case 183:
                                case 200:
                                    RemoveSipAttack(message.remoteHost);
                                    break;
                            }
                        }
                    }
                    else //request
                    {
                        // An outgoing INVITE or REGISTER to a host also clears that host's entry.
                        if (message.lineStr == "INVITE" || message.lineStr == "REGISTER")
                        {
                            RemoveSipAttack(message.remoteHost);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, null, null, true);
            }
        }

        /// <summary>
        /// Counts a received request that failed processing against fromHost. With the fixed
        /// threshold of 1, the next message received from that host is refused, unless the host is
        /// whitelisted or its entry is cleared first.
        /// </summary>
        public void OnProcessedReceivedSipRequestWithError(string message, string messageInfo, string fromHost, int fromPort, string method)
        {
            try
            {
                if (FirewallSipIsEnabled)
                {
                    var a = GetSipAttack(fromHost, true);
                    a.ErroneousRequestsCount = a.ErroneousRequestsCount + 1;
                    var now = Now;
                    a.LatestActivityTime = now;
                    a.LatestErroneousRequestTime = now;
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, null, null, true);
            }
        }
        #endregion


        public void OnTimer1min_sskThrad()
        {
        }
    }
}
