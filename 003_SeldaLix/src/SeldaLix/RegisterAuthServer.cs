/*
 * Keeps an in-memory table of SIP registrations by user name and supplies passwords for SIP
 * authentication. Credentials come first from XML settings and then from the kernel's agents,
 * terminators, originators and gateways. OnUserRegistered sends a registration to the originator
 * credential, terminator or gateway channel that claims the user name. Otherwise it stores or
 * refreshes a RegisteredContact, whose expiry includes a 120 s grace period. OnTimer removes
 * contacts past their expiry, and the lookup methods read the same dictionary. No locking is done
 * here, so callers must serialise access to RegisteredContacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace SeldaLix
{
    public class RegisterAuthServer : IRegisterAuthServer
    {
        /// <summary>
        /// A stored registration: the contact URI, the SIP Call-ID of the last REGISTER and the UTC
        /// time after which OnTimer removes it.
        /// </summary>
        public class RegisteredContact
        {
            public readonly string userName;
            public DateTime expirationDate;
            public SipCallUri contact;
            public string sipCallId;
            readonly SeldaLix.Softswitch.SoftswitchKernel _ssk;
            /// <summary>
            /// The kernel is kept only for its DateTimeUtcNow clock, which is used to compute
            /// expiry.
            /// </summary>
            public RegisteredContact(string userName, SipCallUri contact, int expires, string sipCallId, SeldaLix.Softswitch.SoftswitchKernel ssk)
            {
                _ssk = ssk;
                this.sipCallId = sipCallId;
                this.userName = userName;
                this.contact = contact;
                UpdateExpirationDate(expires);
            }
            public override string ToString()
            {
                return string.Format("'{0}' (contact '{1}')", this.userName, this.contact);
            }
            /// <summary>
            /// Refreshes an existing registration in place. The contact change is logged only when
            /// debug logging is on, although it is written at Info level.
            /// </summary>
            public void Update(SipCallUri newContact, int expires, string sipCallId)
            {
                this.sipCallId = sipCallId;
                if (contact.Equals(newContact) == false && Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.ssk, userName, LogLevel.Info, "user changed contact address from '{0}' to '{1}'", contact, newContact);
                }

                contact = newContact;
                UpdateExpirationDate(expires);
            }
            private void UpdateExpirationDate(int expires)
            {
                // Adds 120 s of grace to the requested lifetime: expires 3600 gives now plus 3720
                // s. Expires 0 sets expiry to now, so the next OnTimer after this instant removes
                // the entry.
                expirationDate = _ssk.DateTimeUtcNow.AddSeconds(expires == 0 ? 0 : expires + 120);
            }
        }

        public class NotRegisteredException : ApplicationException
        {
            public NotRegisteredException(string userName)
                : base(String.Format("user '{0}' not registered", userName))
            {
            }
        }

        /// <summary>
        /// New users are refused once more than 200000 are registered; refreshing an existing user
        /// is not limited.
        /// </summary>
        const int maxUsersCount = 200*1000;

        readonly SeldaLix.Softswitch.SoftswitchKernel _ssk;

        public RegisterAuthServer(SeldaLix.Softswitch.SoftswitchKernel ssk)
        {
            _ssk = ssk;
            LoadPasswordsFromSettings();
        }

        /// <summary>
        /// Keyed by SIP user name; one entry per user, so a new REGISTER from another contact
        /// replaces the previous contact.
        /// </summary>
        public readonly Dictionary<string, RegisteredContact> RegisteredContacts = new Dictionary<string, RegisteredContact>();
        /// <summary>
        /// Filled by LoadPasswordsFromSettings with decrypted passwords; consulted first by
        /// GetUserPassword.
        /// </summary>
        public Dictionary<string, string> UasCredentialsFromSettings = new Dictionary<string, string>();

        public const string credentialElement_name = "credential"; // <credential user="300300" password="..."/>
        public const string credentialElement_attr_password = "password";
        public const string credentialElement_attr_user = "user";

        /// <summary>
        /// Reads the password attribute and returns it after StaticObjects.Decrypt2; the caller
        /// substitutes an empty string if this yields null.
        /// </summary>
        public static string GetPasswordFromSettings(XElement credentialElement)
        {
            return StaticObjects.Decrypt2((string)credentialElement.Attribute(credentialElement_attr_password));
        }

        public static string GetUserFromSettings(XElement credentialElement)
        {
            return (string)credentialElement.Attribute(credentialElement_attr_user);
        }

        /// <summary>
        /// Builds the settings element written by the settings code. The password is stored after
        /// StaticObjects.EncryptDemoEventMessage2, and a null result becomes an empty attribute.
        /// </summary>
        public static XElement ToSettingsElement(string user, string password)
        {
            XElement credentialElement = new XElement(credentialElement_name
            , new XAttribute(credentialElement_attr_user, user)
            , new XAttribute(credentialElement_attr_password, StaticObjects.EncryptDemoEventMessage2(password) ?? "")
            );
            return credentialElement;
        }

        public static void ToSettingsElement_password(XElement e, string password)
        {
            // Unlike ToSettingsElement, a null from encryption reaches SetAttributeValue directly,
            // and XElement removes the attribute in that case.
            e.SetAttributeValue(credentialElement_attr_password, StaticObjects.EncryptDemoEventMessage2(password));
        }

        public static void ToSettingsElement_user(XElement e, string user)
        {
            e.SetAttributeValue(credentialElement_attr_user, user);
        }

        /// <summary>
        /// Builds a fresh dictionary and swaps it in whole, so lookups never see a half-filled map.
        /// If the settings element is missing or an exception occurs, the previous credentials stay
        /// in force.
        /// </summary>
        public void LoadPasswordsFromSettings()
        {
            Dictionary<string, string> passwords = new Dictionary<string, string>();
            try
            {
                XElement uasElement = StaticObjects.GetSettingsElement(StaticObjects.XmlSettingsDocument_readonly, SettingsNames.UasCredentials.ToString(), false);
                if (uasElement != null)
                {
                    foreach (XElement credentialElement in uasElement.Elements())
                    {
                        string user = GetUserFromSettings(credentialElement);
                        // Elements without a user attribute or with an empty one are ignored.
                        if (!string.IsNullOrEmpty(user))
                        {
                            string password = GetPasswordFromSettings(credentialElement) ?? "";
                            if (Logs.LogLevel_flag_trace)
                            {
                                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Trace, "loaded UAS credential '{0}' from XML settings", user);
                            }

                            // When a user appears twice, the first password in document order
                            // wins.
                            if (passwords.ContainsKey(user) == false)
                            {
                                passwords.Add(user, password);
                            }
                        }
                    }

                    UasCredentialsFromSettings = passwords;
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "loading UAS credentials from settings", false);
            }
        }

        /// <summary>
        /// Writes the registration count and each contact's expiry, only when trace logging is
        /// enabled.
        /// </summary>
        public void LogUsers()
        {
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Trace, "{0} contacts registered{1}", this.RegisteredContacts.Count, this.RegisteredContacts.Count == 0 ? "" : ":");
                foreach (RegisteredContact registeredContact in this.RegisteredContacts.Values)
                {
                    Logs.WriteToLog(LogModule.ssk, registeredContact, LogLevel.Trace, "contact registration expires at {0}", registeredContact.expirationDate);
                }
            }
        }

        /// <summary>
        /// Removes every contact whose expiry is before the time read at entry. The scan restarts
        /// after each removal because a Dictionary cannot be changed while it is being enumerated,
        /// so n expired entries cost n + 1 passes.
        /// </summary>
        public void OnTimer()
        {
            DateTime now = _ssk.DateTimeUtcNow;
            for (; ; )
            {
                RegisteredContact expiredContact = null;
                foreach (RegisterAuthServer.RegisteredContact registeredContact in this.RegisteredContacts.Values)
                {
                    if (registeredContact.expirationDate < now)
                    {
                        if (Logs.LogLevel_flag_debug)
                        {
                            Logs.WriteToLog(LogModule.ssk, registeredContact, LogLevel.Debug, "user registration is expired (expiration date '{0}UTC', now is '{1}UTC')", registeredContact.expirationDate, now);
                        }

                        expiredContact = registeredContact;
                        break;
                    }
                }

                if (expiredContact == null)
                {
                    break;
                }

                // The loop ends only on a pass that finds no expired contact.
                RegisteredContacts.Remove(expiredContact.userName);
            }
        }

        /// <summary>
        /// Throws NotRegisteredException instead of returning null when the user has no
        /// registration.
        /// </summary>
        public SipCallUri GetUserContact(string userName)
        {
            RegisteredContact rc;
            if (!this.RegisteredContacts.TryGetValue(userName, out rc))
            {
                throw new NotRegisteredException(userName);
            }
            else
            {
                return rc.contact;
            }
        }

        public bool TryGetUserContact(string userName, out SipCallUri contact)
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> RegisterAuthServer.TryGetUserContact({0})", userName);

            // The out value stays at default when the user is not registered and false is
            // returned.
            contact = default(SipCallUri);
            RegisteredContact rc;
            if (!this.RegisteredContacts.TryGetValue(userName, out rc))
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<< RegisterAuthServer.TryGetUserContact({0}) returns false: contact is not registered", userName);
                return false;
            }
            else
            {
                contact = rc.contact;
                // The returned contact carries the looked-up user name as its User part, whatever
                // user the stored contact URI had.
                contact.User = userName;
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<< RegisterAuthServer.TryGetUserContact({0}) returns true: {1}", userName, rc.contact);
                return true;
            }
        }

        /// <summary>
        /// Tries sources in a fixed order and returns the first match: settings credentials,
        /// call-center agents, terminators by UAS auth user, originators by auth user, then the
        /// first gateway whose auth prefix starts the user name. It returns null when nothing
        /// matches or a lookup throws.
        /// </summary>
        string IRegisterAuthServer.GetUserPassword(string userName)
        {
            try
            {
                string password;
                if (this.UasCredentialsFromSettings != null && this.UasCredentialsFromSettings.TryGetValue(userName, out password))
                {
                    return password;
                }

                if (_ssk.CallCenterAgents.TryGetUserPassword(userName, out password))
                {
                    return password;
                }

                if (_ssk.Terminators != null)
                {
                    var t = _ssk.Terminators.TryGetTerminatorByUasAuthUser(userName);
                    if (t != null)
                    {
                        return t.AuthPassword;
                    }
                }

                if (_ssk.Originators != null)
                {
                    string password1;
                    var o = _ssk.Originators.TryGetOriginatorByAuthUser(userName, out password1);
                    if (o != null)
                    {
                        return password1;
                    }
                }

                if (_ssk.Gateways != null)
                {
                    foreach (var g in _ssk.Gateways.GatewaysForAllTenants)
                    {
                        // Gateway matches use a prefix, so any user name beginning with the prefix
                        // gets that gateway's register password, including names whose suffix is
                        // not a valid channel id.
                        if (userName.StartsWith(g.SipAuthUserPrefix))
                        {
                            return g.SipAuthPasswordForRegisters;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, null, null, true);
            }

            return null;
        }

        /// <summary>
        /// Returns StatusCode.Null when the registration was accepted, ServiceUnavailable for an
        /// unknown gateway channel or a full table, and ServerInternalError when any step throws,
        /// such as a bad contact or channel id.
        /// </summary>
        StatusCode IRegisterAuthServer.OnUserRegistered(string userName, string contact, int expires, string sipCallId, string lineReqUriHost, int requestPacketDstPort)
        {
            try
            {
                if (_ssk.Originators != null)
                {
                    var authUserCredential = _ssk.Originators.TryGetAuthUserCredentialByAuthUser(userName);
                    // Originator credentials take priority; such users are handed to the
                    // credential object and never enter RegisteredContacts.
                    if (authUserCredential != null) // this is PBX UAC, not UAS with DID
                    {
                        authUserCredential.OnRegistered(contact, expires);
                        return StatusCode.Null;
                    }
                }

                if (_ssk.Terminators != null)
                {
                    var terminator = _ssk.Terminators.TryGetTerminatorByUasAuthUser(userName);
                    if (terminator != null) // this is PBX UAC, not UAS with DID
                    {
                        terminator.OnUasUserRegisteredWithDynamicIpAddress(contact, expires, lineReqUriHost, requestPacketDstPort);
                        return StatusCode.Null;
                    }
                }

                if (_ssk.Gateways != null)
                {
                    foreach (var gateway in _ssk.Gateways.GatewaysForAllTenants)
                    {
                        // Only the first gateway whose prefix matches is considered; later
                        // gateways are not tried even if this one has no such channel.
                        if (userName.StartsWith(gateway.SipAuthUserPrefix))
                        {
                            // The text after the prefix must be the channel id: prefix "gw" and
                            // user "gw12" select channel 12. A non-numeric suffix makes int.Parse
                            // throw, which ends in ServerInternalError.
                            int channelId = int.Parse(userName.Substring(gateway.SipAuthUserPrefix.Length));
                            var channel = gateway.Channels.FirstOrDefault(x => x.Id == channelId);
                            if (channel == null)
                            {
                                return StatusCode.ServiceUnavailable;
                            }
                            else
                            {
                                channel.OnRegistered(contact, expires, lineReqUriHost, requestPacketDstPort);
                                return StatusCode.Null;
                            }
                        }
                    }
                }

                // Parsing happens before the table is touched, so an unparsable contact leaves any
                // existing registration unchanged.
                SipCallUri c = SipCallUri.ParseUri(contact);

                if (SeldaLix.CallXml.VccClientProcedures.VccIsEnabled)
                {
                    // Sends an HTTP notification with the URL-encoded agent id, the contact host,
                    // a request id and a request time. It is sent on every REGISTER, including
                    // refreshes, and before the user limit is checked.
                    SeldaLix.CallXml.VccClientProcedures.SendHttpGet(userName, "agent_registered?agent_id=" + HttpUtility.UrlEncode(userName)
                                    + "&ip_address=" + c.Host + "&" + string.Format("api_request_id={0}&", SeldaLix.CallXml.VccClientProcedures.GetApiRequestId())
                                    + "api_request_time=" + HttpUtility.UrlEncode(SeldaLix.CallXml.VccClientProcedures.GetApiRequestTime()), null);
                }

                RegisteredContact rc;
                if (!this.RegisteredContacts.TryGetValue(userName, out rc))
                {
                    // Only new users reach this check, so registered users can still refresh when
                    // the table is full.
                    if (this.RegisteredContacts.Count > maxUsersCount)
                    {
                        Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "too many UAS users registered ({0})", this.RegisteredContacts.Count);
                        return StatusCode.ServiceUnavailable;
                    }

                    RegisteredContact newContact = new RegisteredContact(userName, c, expires, sipCallId, _ssk);
                    this.RegisteredContacts.Add(userName, newContact);
                    if (Logs.LogLevel_flag_info)
                    {
                        Logs.WriteToLog(LogModule.ssk, newContact, LogLevel.Info, "user was registered (expires = {0}s)", expires);
                    }

                    return StatusCode.Null;
                }
                else
                {
                    // Refresh path: replaces the contact and Call-ID and moves the expiry forward.
                    rc.Update(c, expires, sipCallId);
                    return StatusCode.Null;
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "registering", true);
            }

            return StatusCode.ServerInternalError;
        }

        /// <summary>
        /// Accepts the INVITE for further authentication if the originators accept it; otherwise
        /// the DIDs decide from the source address and To value. It returns false when neither
        /// accepts or neither list exists.
        /// </summary>
        bool IRegisterAuthServer.AcceptInviteFromOriginatorWithFurtherAuthentication(string ipAddress, string from, string to, bool testCallFromHeaderExists)
        {
            if (_ssk.Originators != null && _ssk.Originators.AcceptInviteWithFurtherAuthentication(ipAddress, from, to, testCallFromHeaderExists))
            {
                return true;
            }

            if (_ssk.DIDs != null && _ssk.DIDs.AcceptInviteWithFurtherAuthentication(ipAddress, to))
            {
                return true;
            }

            return false;
        }
    }
}
