/*
 * Keeps one in-memory list of DID entries for all tenants and stores it in the settings document
 * as a "dids" element. It also serves web UI commands that add DIDs one at a time, import them
 * from CSV and assign a number range to an originator user. Edits made through a DIDViewModel go
 * back to its owning DIDsViewModel, which saves the module and drops the authentication cache.
 * That cache is rebuilt lazily and maps "terminator IP|DID number" to the matching DID, auth user,
 * originator and terminator, for checking incoming INVITEs and for the firewall. JobsViewModel
 * keeps jobs in a dictionary keyed by job id, stores them under a "jobs" element, and starts,
 * pauses, resumes, deletes and reports on a job named by a JobGuid parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using SeldaLix.SIP;
using SeldaLix.VoipStatus;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Registers itself as a settings module in its constructor, so the settings store can call
    /// Load and Save on it.
    /// </summary>
    public class DIDsViewModel : ISettingsModule
    {
        /// <summary>
        /// Holds every tenant's DIDs in one list and filters by TenantId on each query. The list
        /// object itself is the lock. It is internal so that DIDViewModel.DidNumber can lock it and
        /// run its duplicate check.
        /// </summary>
        internal readonly List<DIDViewModel> _didsForAllTenants = new List<DIDViewModel>();

        /// <summary>
        /// Removes the entry by reference and nothing more; the DIDViewModel Remove command then
        /// saves and resets the authentication cache itself.
        /// </summary>
        internal void Remove(DIDViewModel did)
        {
            lock (_didsForAllTenants) _didsForAllTenants.Remove(did);
        }

        /// <summary>
        /// Removes only DIDs whose terminator id and tenant both match. For example, terminator
        /// "T1" of tenant "a" removes tenant a's T1 DIDs and keeps any T1 DIDs of tenant "b". The
        /// module is then saved.
        /// </summary>
        internal void RemoveByTerminator(TerminatorViewModel terminator)
        {
            lock (_didsForAllTenants)
            {
                _didsForAllTenants.RemoveAll(x => x.TerminatorId == terminator.TerminatorId && x.TenantId == terminator.TenantId);
            }
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        public int DIDsCount
        {
            get
            {
                // Counts across all tenants; AcceptInviteWithFurtherAuthentication skips the
                // lookup entirely when this is zero.
                lock (_didsForAllTenants) return _didsForAllTenants.Count;
            }
        }

        public IEnumerable<DIDViewModel> DIDsForWebUi
        {
            get
            {
                // For the admin this is the empty string, so the admin sees only DIDs stored with
                // an empty TenantId.
                string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                // ToList runs inside the lock and returns a sorted snapshot, so the caller
                // enumerates it without holding the lock.
                lock (_didsForAllTenants) return _didsForAllTenants.Where(x => x.TenantId == tId).OrderBy(x => x.DidNumber).ToList();
            }
        }
        
        public DIDsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }

        void ISettingsModule.Load(XDocument settings)
        {
            // settings.Root must exist. When there is no "dids" element, the list is left
            // unchanged.
            XElement didsXml = settings.Root.Element("dids");
            if (didsXml != null)
            {
                // Each "did" child is appended through FromXml. A malformed element throws from
                // FromXml, and nothing here catches it, so the elements after it are not loaded.
                foreach (var e in didsXml.Elements("did"))
                {
                    DIDViewModel viewModel = DIDViewModel.FromXml(this, e);
                    _didsForAllTenants.Add(viewModel);
                }
            }
        }

        public void Save(XDocument settings, bool invokedOnTimer)
        {
            // Builds the new element under the lock, then replaces the document's element outside
            // it.
            XElement didsXml = new XElement("dids");
            lock (_didsForAllTenants)
            {
                foreach (var did in _didsForAllTenants)
                {
                    didsXml.Add(did.ToXml());
                }
            }

            var nameElement = settings.Root.Element("dids");
            // Drops the previous "dids" element before appending the fresh one at the end of the
            // root, so the document keeps a single "dids" element.
            if (nameElement != null) XmlHelper.RemoveWithNextWhitespace(nameElement);
            settings.Root.Add(didsXml);
        }

        // -- XML: UI:

        public void OnDidEdited(DIDViewModel didNullable = null)
        {
            // Checks write access before saving, so any edit path that goes through here fails
            // first for a caller without write access.
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        /// <summary>
        /// The add form's fields live in the current web user's common fields, so each user has
        /// their own pending terminator id and number.
        /// </summary>
        public DIDViewModel NewDID => WebThreadContext.WebUserCommonFields.NewDID;

        public ICommand AddNewDID
        {
            get
            {
                // A new command object is built on every read of the property.
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    // Both inputs are checked before anything is created or locked.
                    if (string.IsNullOrEmpty(NewDID.TerminatorId)) throw new ArgumentException("Terminator ID must not be empty");
                    if (string.IsNullOrEmpty(NewDID.DidNumber)) throw new ArgumentException("DID number must not be empty");
                    string tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

                    // The object initializer writes the _enabled and _didNumber backing fields.
                    // Going through the property setters would run the duplicate check, save and
                    // cache reset before the DID is in the list.
                    var newDid = new DIDViewModel(this)
                    {
                        TenantId = tenantId,
                        InternalId = Guid.NewGuid().ToString(),
                        TerminatorId = NewDID.TerminatorId,
                        _enabled = true,
                        _didNumber = NewDID.DidNumber,
                    };

                    lock (_didsForAllTenants)
                    {
                        // Duplicates are checked per tenant only: number "100" may exist once in
                        // tenant "a" and once in tenant "b". The check and the Add share one lock,
                        // so two concurrent adds can't both pass.
                        if (_didsForAllTenants.Any(x => x._didNumber == newDid._didNumber && x.TenantId == tenantId)) throw new ArgumentException("DID number already exists");
                        _didsForAllTenants.Add(newDid);
                    }

                    // Tells the web client to open the new DID's details page; the GUID is
                    // URL-encoded into the query.
                    WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/DidDetails.html?didId=" + System.Web.HttpUtility.UrlEncode(newDid.InternalId));
                    OnDidEdited(newDid);
                    // The form is cleared only after success; if any step above throws, the user's
                    // input stays.
                    NewDID.TerminatorId = "";
                    NewDID.DidNumber = "";
                });
            }
        }

        /// <summary>
        /// The terminator picked in the UI before upload; every imported row gets it.
        /// </summary>
        string _uploadDidsCsvFile_TerminatorId;
        public string UploadDidsCsvFile_TerminatorId
        {
            get { return _uploadDidsCsvFile_TerminatorId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _uploadDidsCsvFile_TerminatorId = value;
            }
        }

        public void UploadDidsCsvFile(string fileName, byte[] data)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            // Splitting on '\r' and '\n' separately with StringSplitOptions.None turns each "\r\n"
            // into an extra empty entry; such lines add no DID.
            var lines = System.Text.Encoding.ASCII.GetString(data).Split(new char[] { '\r', '\n' }, StringSplitOptions.None);
            int firstLineNumber = 0;
            int linesCountToProcess = firstLineNumber + 1;
            if (lines.Length < linesCountToProcess) throw new ApplicationException("there must be greater than " + linesCountToProcess + " lines in file");
            if (string.IsNullOrEmpty(_uploadDidsCsvFile_TerminatorId)) throw new ApplicationException("please select terminator id");
            // The delimiter comes from the first line: ';' if it contains one, otherwise ','. For
            // example, "555100;x" gives ';'.
            char fieldDelimiter = lines[0].Contains(";") ? ';' : ',';
            string tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

            // The whole import holds one lock, so the duplicate check also sees rows added earlier
            // from the same file; a number repeated in the file is added once.
            lock (_didsForAllTenants)
            {
                for (int lineNo = firstLineNumber; lineNo < lines.Length; lineNo++)
                {
                    string line = lines[lineNo];
                    try
                    {
                        var cels = PricelistViewModel.ParseCsvLine(line, fieldDelimiter);

                        string didNumber = cels[0];
                        // Only the first column is used. A blank number, or one this tenant
                        // already has, is skipped without logging.
                        if (!string.IsNullOrWhiteSpace(didNumber) && !_didsForAllTenants.Any(x => x.TenantId == tenantId && x._didNumber == didNumber))
                        {
                            _didsForAllTenants.Add(
                                new DIDViewModel(this)
                                {
                                    TenantId = tenantId,
                                    InternalId = Guid.NewGuid().ToString(),
                                    TerminatorId = _uploadDidsCsvFile_TerminatorId,
                                    _enabled = true,
                                    _didNumber = cels[0],
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing line is logged and the loop moves on, so one bad line doesn't
                        // stop the rest of the file.
                        Logs.WriteToLog(LogModule.web, this, LogLevel.Error, "can not process CSV rates file line '{0}': {1}", line, ex.Message);
                    }
                }
            }
            // Saves once after the whole file rather than once per row.
            OnDidEdited();
        }

        // -- AssignRangeFrom-To --

        public ICommand AssignRangeToOriginator
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Write access is asserted first, so without it nothing in the loop runs and
                    // nothing is saved.
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                    lock (_didsForAllTenants)
                    {
                        foreach (var did in _didsForAllTenants)
                        {
                            // string.Compare is culture-sensitive string order, not numeric. With
                            // range "100".."199", "150" and "1500" match, but "20" does not. A
                            // null RangeFrom sorts below every number, so there is no lower bound.
                            // A null RangeTo matches no non-null number.
                            if (did.TenantId == tId &&
                                string.Compare(did._didNumber, RangeFrom) >= 0 &&
                                string.Compare(did._didNumber, RangeTo) <= 0)
                            {
                                // Writes the backing fields, so there are no per-DID saves or
                                // cache resets; one reset and one save follow after the loop.
                                did._originatorId = AssignRangeToOriginatorId;
                                did._originatorUserId = AssignRangeToOriginatorUserId;
                            }
                        }
                    }
                    // The next Authenticate call rebuilds the cache with the new originator
                    // mapping.
                    ResetAuthenticationCache();
                    OnDidEdited();
                });
            }
        }

        public string RangeFrom { get; set; }
        public string RangeTo { get; set; }
        public string AssignRangeToOriginatorId { get; set; }

        /// <summary>
        /// Lazy iterator that yields the chosen originator's auth user ids for the UI. It is empty
        /// when no originator is chosen or the id is not found.
        /// </summary>
        public IEnumerable<string> AssignRangeToOriginatorUserIds
        {
            get
            {
                if (string.IsNullOrEmpty(AssignRangeToOriginatorId))
                {
                    yield break;
                }
                // The originator is looked up by id alone, not by tenant.
                var o = MainViewModel.Instance.Originators.Originators.FirstOrDefault(x => x.OriginatorId == AssignRangeToOriginatorId);
                if (o != null)
                {
                    foreach (var user in o.AuthUserIds)
                    {
                        yield return user;
                    }
                }
            }
        }

        public string AssignRangeToOriginatorUserId { get; set; }

        // Authentication
        
        private class AuthCache
        {
            // key is IP|DID:
            public Dictionary<string, Tuple<DIDViewModel, AuthUserCredential, OriginatorViewModel, TerminatorViewModel>> EntriesByIpAndDid;
            /// <summary>
            /// Every terminator IP of a DID that has an originator user set, used for the firewall
            /// check.
            /// </summary>
            public HashSet<string> TerminatorIpAddresses;
        }
        /// <summary>
        /// Null means the cache must be rebuilt; ResetAuthenticationCache sets it, and GetAuthCache
        /// fills it.
        /// </summary>
        private AuthCache _authCache;

        private AuthCache GetAuthCache()
        {
            // Reads the field once into a local, so a concurrent reset can't null it in the middle
            // of this call.
            var authCache = _authCache;
            if (authCache == null)
            {
                authCache = new AuthCache
                {
                    EntriesByIpAndDid = new Dictionary<string, Tuple<DIDViewModel, AuthUserCredential, OriginatorViewModel, TerminatorViewModel>>(),
                    TerminatorIpAddresses = new HashSet<string>(),
                };
                // The cache is built fully and only then published to _authCache, so readers never
                // see a half-filled one.
                lock (_didsForAllTenants)
                {
                    foreach (var did in _didsForAllTenants)
                    {
                        try
                        {
                            // Only DIDs with an originator user and a terminator that resolves
                            // take part in the cache.
                            if (!string.IsNullOrEmpty(did.OriginatorUserId))
                            {
                                var terminator = did.Terminator;
                                if (terminator != null)
                                {
                                    // The key joins the terminator's IP and the DID number with
                                    // '|', the same form Authenticate builds from the caller IP
                                    // and called id.
                                    string key = terminator.IpAddress + "|" + did.DidNumber; // IP|DID
                                    // The first DID with a given key wins; later DIDs with the
                                    // same terminator IP and number, even in other tenants, are
                                    // not added.
                                    if (!authCache.EntriesByIpAndDid.ContainsKey(key))
                                    {
                                        var originator = did.Originator;
                                        // The auth user is matched by its _user field. If the
                                        // originator or the user is missing, no entry is added,
                                        // but the terminator IP below is still recorded.
                                        var authUser = originator?.AuthUsers?.FirstOrDefault(x => x._user == did.OriginatorUserId);
                                        if (authUser != null)
                                        {
                                            authCache.EntriesByIpAndDid.Add(key, new Tuple<DIDViewModel, AuthUserCredential, OriginatorViewModel, TerminatorViewModel>(did, authUser, originator, terminator));
                                            if (Logs.LogLevel_flag_trace) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Trace, "DIDs auth cache: Key='{0}'", key, did);
                                        }
                                    }
                                    if (!authCache.TerminatorIpAddresses.Contains(terminator.IpAddress))
                                    {
                                        authCache.TerminatorIpAddresses.Add(terminator.IpAddress);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one DID is logged with that DID, and the rest are still
                            // cached.
                            Logs.OnException(ex, did, "making DIDs cache");
                        }
                    }
                }
                _authCache = authCache;
            }
            return authCache;
        }

        /// <summary>
        /// Succeeds only when the caller IP equals a cached terminator's IP and calledId equals
        /// that DID number exactly; on a miss all four outputs are null.
        /// </summary>
        public bool Authenticate(string callerIpAddress, string calledId, out AuthUserCredential authUser, out OriginatorViewModel originator, out TerminatorViewModel terminator, out DIDViewModel didr)
        {
            string authenticationCacheKey = callerIpAddress + "|" + calledId;
            Tuple<DIDViewModel, AuthUserCredential, OriginatorViewModel, TerminatorViewModel> r;
            if (!GetAuthCache().EntriesByIpAndDid.TryGetValue(authenticationCacheKey, out r))
            {
                authUser = null;
                originator = null;
                terminator = null;
                didr = null;
                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<<DIDs.Authenticate() returns false. authenticationCacheKey='{0}'", authenticationCacheKey);
                return false;
            }
            authUser = r.Item2;
            originator = r.Item3;
            terminator = r.Item4;
            didr = r.Item1;
            if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<<DIDs.Authenticate() returns true {1}. authenticationCacheKey='{0}'", authenticationCacheKey, didr);
            return true;
        }

        public bool AuthorizeTeminatorIpAtFirewall(string callerIpAddress)
        {
            // True when the caller IP belongs to a terminator of any DID that has an originator
            // user set.
            return GetAuthCache().TerminatorIpAddresses.Contains(callerIpAddress);
        }

        public bool AcceptInviteWithFurtherAuthentication(string ipAddress, string to)
        {
            try
            {
                // With no DIDs at all, the result is false without parsing the To header.
                if (DIDsCount != 0)
                {
                    string toUser;
                    bool result;
                    {
                        // Only the user part of the To URI is matched against DID numbers. A parse
                        // failure that raises ArgumentException is logged at debug level, and any
                        // other exception goes to OnException; both return false.
                        SipCallUri uri = SipCallUri.ParseUri(to);
                        toUser = uri.User;

                        AuthUserCredential authUser;
                        OriginatorViewModel originator;
                        TerminatorViewModel terminator;
                        DIDViewModel did;
                        result = Authenticate(ipAddress, toUser, out authUser, out originator, out terminator, out did);
                    }
                    if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<<DIDs.AcceptInviteWithFurtherAuthentication() ipAddress='{0}' to='{1}' returns {2} toUser='{3}'", ipAddress, to, result, toUser);
                    return result;
                }
            }
            catch (ArgumentException ex)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "error in AcceptInviteWithFurtherAuthentication(): {0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, null, null);
            }
            return false;
        }

        /// <summary>
        /// Returns the first DID matching tenant, originator and user, or null when none matches.
        /// </summary>
        public DIDViewModel GetByOriginator(string tenantId, string originatorId, string user)
        {
            lock (_didsForAllTenants)
            {
                return _didsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.OriginatorId == originatorId && x.OriginatorUserId == user);
            }
        }

        public void ResetAuthenticationCache()
        {
            // Only clears the cache; the rebuild is deferred to the next GetAuthCache call.
            _authCache = null;
        }
    }

    /// <summary>
    /// One DID row. An instance made with the parameterless constructor has no owner, so its
    /// setters skip the duplicate check, the save and the cache reset.
    /// </summary>
    public class DIDViewModel : IDataElementForHtmlTable
    {
        private readonly DIDsViewModel _dids;

        public DIDViewModel(DIDsViewModel dids)
        {
            _dids = dids;
        }

        public DIDViewModel() { }

        /// <summary>
        /// Used in log lines, such as the cache trace and the Authenticate debug message.
        /// </summary>
        public override string ToString() { return "TenantId=" + TenantId + ",TerminatorId=" + TerminatorId + ",DidNumber=" + _didNumber + ",orig=" + OriginatorId + ",au=" + _originatorUserId; }

        public string TenantId { get; set; }
        public string TerminatorId { get; set; }
        /// <summary>
        /// Resolved by id and tenant on every read; this may be null when the terminator is gone.
        /// </summary>
        public TerminatorViewModel Terminator => MainViewModel.Instance.Terminators.GetById(TerminatorId, TenantId);
        public string InternalId { get; set; }
        public string _didNumber;
        /// <summary>
        /// Setter: checks write access, then rejects a number another entry already has in the
        /// current web request's tenant. After that it saves and resets the authentication cache,
        /// because the number is part of the cache key.
        /// </summary>
        public string DidNumber { get { return _didNumber; } set { WebThreadContext.AssertWriteAccessForWebAPI(); if (_dids != null) { string tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin; lock (_dids._didsForAllTenants) { if (_dids._didsForAllTenants.Any(x => (!ReferenceEquals(x, this)) && x._didNumber == value && x.TenantId == tenantId)) throw new ArgumentException("DID number already exists"); } } _didNumber = value; _dids?.OnDidEdited(this); _dids?.ResetAuthenticationCache(); } }

        public bool _enabled;
        /// <summary>
        /// No cache reset here: the authentication cache doesn't read the enabled flag.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _enabled = value; _dids?.OnDidEdited(this); } }

        public string _originatorId;
        /// <summary>
        /// Changing the originator changes the cache entries, so the cache is reset along with the
        /// save.
        /// </summary>
        public string OriginatorId { get { return _originatorId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _originatorId = value; _dids?.OnDidEdited(this); _dids?.ResetAuthenticationCache(); } }
        public OriginatorViewModel Originator => MainViewModel.Instance.Originators.GetById(OriginatorId, TenantId);
        public IEnumerable<string> OriginatorAuthUserIds
        {
            get
            {
                var originator = Originator;
                if (originator != null) return originator.AuthUserIds;
                // With no matching originator, a single empty choice is returned rather than an
                // empty list.
                return new[] { "" };
            }
        }
        public string _originatorUserId;
        /// <summary>
        /// The cache only includes DIDs with a non-empty user, so setting or clearing this adds or
        /// removes the DID there after the reset.
        /// </summary>
        public string OriginatorUserId { get { return _originatorUserId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _originatorUserId = value; _dids?.OnDidEdited(this); _dids?.ResetAuthenticationCache(); } }

        // -- XML: ISettingsModule:

        public XElement ToXml()
        {
            // Nulls are written as empty strings, and FromXml reads them back as "", so a null
            // value does not round-trip.
            return new XElement("did", new object[] {
                new XAttribute("id", InternalId ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("terminatorId", TerminatorId ?? ""),
                new XAttribute("didNumber", _didNumber ?? ""),
                new XAttribute("originatorId", _originatorId ?? ""),
                new XAttribute("originatorUserId", _originatorUserId ?? ""),
                XmlHelper.ToXAttribute(_enabled, "enabled"),
                });
        }

        public static DIDViewModel FromXml(DIDsViewModel dids, XElement e)
        {
            var viewModel = new DIDViewModel(dids);
            DIDViewModel.FromXml(viewModel, e);
            return viewModel;
        }

        /// <summary>
        /// Writes the backing fields directly, bypassing the setters' access checks, saves and
        /// cache resets. A missing attribute becomes "" except "enabled": the explicit bool cast of
        /// a missing attribute throws, which is rethrown here with the element's text.
        /// </summary>
        public static void FromXml(DIDViewModel r, XElement e)
        {
            try
            {
                r.InternalId = (string)e.Attribute("id") ?? "";
                r.TenantId = (string)e.Attribute("tenantId") ?? "";
                r.TerminatorId = (string)e.Attribute("terminatorId") ?? "";
                r._didNumber = (string)e.Attribute("didNumber") ?? "";
                r._originatorId = (string)e.Attribute("originatorId") ?? "";
                r._originatorUserId = (string)e.Attribute("originatorUserId") ?? "";
                r._enabled = (bool)e.Attribute("enabled");
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("can not load entity from XML {0}: {1}", e, ex.Message));
            }
        }

        public ICommand Remove
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // An instance without an owning list does nothing.
                    if (_dids == null) return;
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    _dids.Remove(this);
                    // Saves and resets the cache after removal, because the removed DID may have
                    // been a cache entry.
                    _dids.OnDidEdited(this);
                    _dids.ResetAuthenticationCache();
                });
            }
        }

        // -- IDataElementForHtmlTable:

        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                // Column order matches the row below: enabled, terminator, number, originator,
                // user, actions.
                return ClientSideBindingProcedures.RenderHtmlPlaceholders(String.Format(@"<tr><th>Enabled</th><th>Terminator</th><th>DID number</th><th>Originator</th><th>OriginatorUserId</th><th></th></tr>"), null);
            }
        }

        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                // Indexes 1 and 3 are HTML-encoded for link text; 2 and 4 are URL-encoded for the
                // query strings.
                return String.Format(
@"<tr><td><s3CheckBox value='Enabled' /></td><td><a href='/TerminatorDetails.html?terminatorId={4}'>{3}</a></td><td><s3EditText value='DidNumber' /></td><td><a href='/OriginatorDetails.html?originatorId={2}'>{1}</a></td><td><s3Text value='OriginatorUserId' /></td><td><a href='/DidDetails.html?didId={0}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the DID?' /></td></tr>",
                            InternalId, // 0
                            System.Web.HttpUtility.HtmlEncode(OriginatorId), // 1
                            System.Web.HttpUtility.UrlEncode(OriginatorId), // 2
                            System.Web.HttpUtility.HtmlEncode(TerminatorId), // 3
                            System.Web.HttpUtility.UrlEncode(TerminatorId) // 4
                            );
            }
        }

        /// <summary>
        /// InternalId is the row key for the HTML table.
        /// </summary>
        string IDataElementForHtmlTable.Id { get { return InternalId.ToString(); } }
    }

    /// <summary>
    /// Keeps jobs keyed by JobId; the remote-call style methods below return "OK" or an error
    /// string instead of throwing when a job is missing.
    /// </summary>
    public class JobsViewModel : ISettingsModule
    {
        /// <summary>
        /// The dictionary is also the lock object for the methods below.
        /// </summary>
        private readonly Dictionary<string, JobViewModel> _jobs = new Dictionary<string, JobViewModel>();

        public JobsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }

        public void Dispose()
        {
            
        }

        void ISettingsModule.Load(XDocument settings)
        {
            var jobsXml = settings.Root.Element("jobs");
            if (jobsXml != null)
            {
                foreach (var e in jobsXml.Elements("job"))
                {
                    var job = JobViewModel.FromXml(e);
                    // When the XML has the same job id twice, the first one is kept.
                    if (!_jobs.ContainsKey(job.JobId)) _jobs.Add(job.JobId, job);
                }
            }
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            XElement jobsXml = new XElement("jobs");
            lock (_jobs)
            {
                foreach (var job in _jobs.Values)
                {
                    jobsXml.Add(job.ToXml());
                }
            }

            // Replaces any earlier "jobs" element so the document keeps one, appended at the end
            // of the root.
            var nameElement = settings.Root.Element("jobs");
            if (nameElement != null) XmlHelper.RemoveWithNextWhitespace(nameElement);
            settings.Root.Add(jobsXml);
        }

        /// <summary>
        /// Returns the dictionary itself, not a copy.
        /// </summary>
        public Dictionary<string, JobViewModel> Jobs { get { return _jobs; } }

        public IEnumerable<JobViewModel> JobsForWebUi
        {
            get
            {
                // Needs read access and an admin user; a tenant user gets
                // UnauthorizedAccessException.
                WebThreadContext.AssertReadAccessForWebAPI();
                if (!WebThreadContext.CurrentUserIsAdmin) throw new System.UnauthorizedAccessException();
                lock (_jobs) return _jobs.Values.OrderBy(x => x.JobId).ToList();
            }
        }

        public void OnTimer1S()
        {
            
        }

        public void OnJobEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        /// <summary>
        /// Creates or reuses a job by the JobGuid query parameter and applies the query parameters
        /// and the script. It then aborts running calls, resets the counter and state, unpauses,
        /// and saves. It returns "OK".
        /// </summary>
        public string CreateAndStart(string callxmlScript)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();

            var requestParameters = System.Web.HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query);
            var callxmlRoot = System.Xml.Linq.XDocument.Parse(callxmlScript, System.Xml.Linq.LoadOptions.SetLineInfo);
            // The script must have a "callxml" root; malformed XML throws from Parse before any
            // job is touched.
            if (callxmlRoot.Root.Name != "callxml") throw new System.ArgumentException();

            string jobGuid = requestParameters["JobGuid"];
            if (string.IsNullOrEmpty(jobGuid)) throw new System.ArgumentException("JobGuid must not be empty");

            // A missing SystemTenantId gives the job an empty tenant id.
            string systemTenantId = requestParameters["SystemTenantId"] ?? "";

            JobViewModel job;
            lock (_jobs)
            {
                if (!_jobs.TryGetValue(jobGuid, out job))
                {
                    job = new JobViewModel { JobId = jobGuid };
                    _jobs.Add(jobGuid, job);
                }
                // The job is held paused while its settings change under the lock, and unpaused
                // only after its calls are aborted and its state reset.
                job.Paused = true;
                job.Name = requestParameters["Name"] ?? "";
                job.TenantId = systemTenantId;
                job.MaxExecutionsCountPerSecond = DoubleEx.ParseNullable(requestParameters["MaxExecutionsCountPerSecond"]);
                job.MaxTotalExecutionsCount = Int32Ex.ParseNullable(requestParameters["MaxTotalExecutionsCount"]);
                job.MaxConcurrentExecutionsCount = Int32Ex.ParseNullable(requestParameters["MaxConcurrentExecutionsCount"]);
                job.CallxmlScript = callxmlRoot.Root;
            }
            // These steps run outside the _jobs lock.
            job.AbortAllCalls();
            job.SessionsCreated = 0;
            job.Paused = false;
            job.ResetCacheAndState();

            OnJobEdited();
            return "OK";
        }

        public string GetShortStatusHtml(Dictionary<string,string> parameters)
        {
            // Indexing a dictionary with a missing key throws KeyNotFoundException, so a request
            // without JobGuid fails here.
            string jobGuid = parameters["JobGuid"];
            lock (_jobs)
            {
                JobViewModel job;
                if (_jobs.TryGetValue(jobGuid, out job))
                {
                    return job.GetShortStatusHtml();
                }
            }
            return "error: job does not exist on node";
        }

        public string Pause(Dictionary<string, string> parameters)
        {
            string jobGuid = parameters["JobGuid"];
            lock (_jobs)
            {
                JobViewModel job;
                if (_jobs.TryGetValue(jobGuid, out job))
                {
                    // The job's command runs while the _jobs lock is held.
                    job.Pause.Execute(null);
                    return "OK";
                }
            }
            return "error: job does not exist on node";
        }

        public string Resume(Dictionary<string, string> parameters)
        {
            string jobGuid = parameters["JobGuid"];
            lock (_jobs)
            {
                JobViewModel job;
                if (_jobs.TryGetValue(jobGuid, out job))
                {
                    job.Resume.Execute(null);
                    return "OK";
                }
            }
            return "error: job does not exist on node";
        }

        public string Delete(Dictionary<string, string> parameters)
        {
            string jobGuid = parameters["JobGuid"];
            lock (_jobs)
            {
                JobViewModel job;
                if (_jobs.TryGetValue(jobGuid, out job))
                {
                    job.Delete.Execute(null);
                    return "OK";
                }
            }
            return "error: job does not exist on node";
        }

        public string GetCallXmlLog(Dictionary<string, string> parameters)
        {
            string jobGuid = parameters["JobGuid"];
            JobViewModel job;
            lock (_jobs)
            {
                // The lookup holds the lock, but building the log happens after release, so other
                // job requests aren't blocked.
                _jobs.TryGetValue(jobGuid, out job);
            }
            if (job != null)
            {
                return job.GetCallXmlLog();
            }
            return "error: job does not exist on node";
        }

        public string GetAllCurrentCalls(Dictionary<string, string> parameters)
        {
            string jobGuid = parameters["JobGuid"];
            JobViewModel job;
            lock (_jobs)
            {
                _jobs.TryGetValue(jobGuid, out job);
            }
            if (job != null)
            {
                return job.GetAllCurrentCalls();
            }
            return "error: job does not exist on node";
        }

        public string GetCallsHistory(Dictionary<string, string> parameters)
        {
            string jobGuid = parameters["JobGuid"];
            int maxCount;
            string maxCountString;
            if (parameters.TryGetValue("MaxCount", out maxCountString))
            {
                // A non-numeric MaxCount throws FormatException; when the parameter is absent,
                // 1000 entries are requested.
                maxCount = int.Parse(maxCountString);
            }
            else
            {
                maxCount = 1000;
            }
            JobViewModel job;
            lock (_jobs)
            {
                _jobs.TryGetValue(jobGuid, out job);
            }
            if (job != null)
            {
                return job.GetCallsHistory(maxCount);
            }
            return "error: job does not exist on node";
        }
    }
}
