/*
 * Keeps every tenant's originators in one list and persists that list as the "originators" element
 * of the settings document. Web pages and API calls read tenant-scoped views of the list and use
 * commands that create, edit and validate originators. The SIP layer uses it to decide which
 * originator an incoming call belongs to, by IP address and tech prefix, caller ID, called ID,
 * test header or SIP user name. Most reads and writes take a lock on the list itself. SIP user
 * names are resolved through a lazily built dictionary, which must be reset whenever originators
 * or their credentials change.
 */
using System.Windows.Input;
using SeldaLix.SIP;
using SeldaLix.SIP.MvvmLevel;
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaLix.Softswitch;
using System.Xml.Linq;
using System.Web;


namespace SeldaLix.Softswitch
{
  public class OriginatorsViewModel : ISettingsModule
  {

    /// <summary>
    /// Kernel reference passed to every originator this class creates or loads.
    /// </summary>
    private readonly SoftswitchKernel _ssk;

    /// <summary>
    /// Single store for all tenants, filtered by TenantId on read; it is also the object locked
    /// around access.
    /// </summary>
    private readonly List<OriginatorViewModel> _originatorsForAllTenants = new List<OriginatorViewModel>();


    /// <summary>
    /// Registering as a settings module is what lets the settings machinery call Load and later
    /// Save on this instance.
    /// </summary>
    public OriginatorsViewModel(SoftswitchKernel ssk)
    {
      _ssk = ssk;
      StaticObjects.RegisterSettingsModule(this);
    }
        

    /// <summary>
    /// Appends one originator per "originator" child and does not clear the list first; a missing
    /// "originators" element leaves the list unchanged.
    /// </summary>
    void ISettingsModule.Load(XDocument settings)
    {
      XElement elOriginators = settings.Root.Element("originators");
      if (elOriginators != null)
      {
        foreach (XElement xOriginator in elOriginators.Elements("originator"))
        {
          OriginatorViewModel originator = OriginatorViewModel.FromXml(this, _ssk, xOriginator);
          _originatorsForAllTenants.Add(originator);
        }
      }
    }


    /// <summary>
    /// Builds the replacement element under the lock, then removes any old "originators" element
    /// with its trailing whitespace, so the document keeps one copy, re-added at the end of the
    /// root.
    /// </summary>
    public void Save(XDocument settings, bool invokedOnTimer)
    {
      XElement xOriginators = new XElement("originators");

      lock (_originatorsForAllTenants)
      {
        foreach (OriginatorViewModel originator in _originatorsForAllTenants)
        {
          xOriginators.Add(originator.ToXml());
        }
      }
      XElement elOriginators = settings.Root.Element("originators");
      if (elOriginators != null) { XmlHelper.RemoveWithNextWhitespace(elOriginators); }
      settings.Root.Add(xOriginators);
    }

    public List<OriginatorViewModel> OriginatorsForAllTenants => _originatorsForAllTenants;


    /// <summary>
    /// Lookup needs both ID and tenant, because the same originator ID may exist in several
    /// tenants.
    /// </summary>
    public OriginatorViewModel GetById(string id, string tenantId)
    {
      lock (_originatorsForAllTenants)
      {
        return _originatorsForAllTenants.FirstOrDefault(x => x.OriginatorId == id && x.TenantId == tenantId);
      }
    }

    public List<OriginatorViewModel> GetByTenantId(string tenantId)
    {
      lock (_originatorsForAllTenants)
      {
        return _originatorsForAllTenants.Where(x => x.TenantId == tenantId).ToList();
      }
    }

    /// <summary>
    /// Returns the current web user's view. The list is narrowed by tenant, then to children of the
    /// logged-in originator if there is one, then to the employee's allowed IDs (compared after
    /// trimming). The query is deferred, so it runs only at ToList inside the lock. It also sets
    /// the shared static display flag to non-status mode.
    /// </summary>
    public IEnumerable<OriginatorViewModel> Originators
    {
      get
      {
        OriginatorViewModel.DisplayModeIsStatus = false;
        string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
        IEnumerable<OriginatorViewModel> enumByOwnerOriginatorId = _originatorsForAllTenants.Where(x => x.TenantId == tId);

        OriginatorViewModel parentOriginator = WebThreadContext.CurrentOriginator;
        if (parentOriginator != null)
        {
          string ownerOriginatorId = parentOriginator.OriginatorId;
          enumByOwnerOriginatorId = enumByOwnerOriginatorId.Where(x => x.ParentOriginatorId == ownerOriginatorId);
        }
        EmployeeViewModel emp = WebThreadContext.CurrentEmployee;
        if (emp != null)
        {
          HashSet<string> origIds = emp.AllowedOriginatorIdsHS;
          if (origIds != null)
          {
            enumByOwnerOriginatorId = enumByOwnerOriginatorId.Where(x => origIds.Contains(x.OriginatorId.Trim()));
          }
        }
        lock (_originatorsForAllTenants)
        {
          return enumByOwnerOriginatorId.OrderBy(x => x.OriginatorId).ToList();
        }
      }
    }

    /// <summary>
    /// Union appends an empty entry and removes duplicate IDs, so the result can offer a "none"
    /// choice.
    /// </summary>
    public IEnumerable<string> OriginatorIds => Originators.Select(x => x.OriginatorId).Union(new string[] { "" });

    /// <summary>
    /// Only originators with both a routing group and a service plan are offered here, plus the
    /// empty entry.
    /// </summary>
    public IEnumerable<string> OriginatorIdsForParent
      => Originators.Where(x => !string.IsNullOrEmpty(x.RoutingGroupId) && !string.IsNullOrEmpty(x.ServicePlanId)).Select(x => x.OriginatorId).Union(new string[] { "" });

    /// <summary>
    /// Sets the static display flag to status mode. Rows sort by connected channels, then current
    /// channels, then recent call count, all descending. Unexpired registrations come before
    /// expired ones, and ID breaks ties.
    /// </summary>
    public IEnumerable<OriginatorViewModel> OriginatorsForStatus
    {
      get
      {
        OriginatorViewModel.DisplayModeIsStatus = true;
        string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
        lock (_originatorsForAllTenants)
        {
          return _originatorsForAllTenants.Where(x => x.TenantId == tId).OrderByDescending(x => x.CurrentConnectedChannelsCount).
            ThenByDescending(x => x.CurrentChannelsCount).ThenByDescending(x => x.CdrStatisticsForStatus.TotalRecentCallsCount).
            ThenBy(x => x.RegistrationIsNotExpired ? 0 : 1).ThenBy(x => x.OriginatorId).ToList();
        }
      }
    }

        /// <summary>
        /// Resets statistics only for the originators visible in the current tenant's status view,
        /// since it enumerates OriginatorsForStatus.
        /// </summary>
        public ICommand ResetCdrStatisticsForStatus => new DelegateCommand(() =>
                                                 {
                                                   foreach (OriginatorViewModel originator in OriginatorsForStatus)
                                                   {
                                                     originator.ResetCdrStatisticsForStatus.Execute(null);
                                                   }
                                                 });

    /// <summary>
    /// Among enabled originators that list the caller IP, the longest tech prefix that starts
    /// calledId wins. Example: prefixes "" and "99" with calledId "99123" pick "99". With "12345",
    /// only "" matches, because every string starts with "". The descending sort is stable, so
    /// equal-length prefixes keep list order.
    /// </summary>
    public OriginatorViewModel AuthenticateByCallerIpAddressAndTechPrefix(string callerIpAddress, string calledId)
    {
      if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> OriginatorsViewModel.AuthenticateByCallerIpAddressAndTechPrefix(callerIpAddress={0}, calledId={1})", callerIpAddress, calledId);
      List<OriginatorViewModel> list;
      lock (OriginatorsForAllTenants)
      {
        // Materialised inside the lock so the prefix search below runs on a private copy.
        list = OriginatorsForAllTenants.Where(x => x.Enabled && x.AuthIpAddressesArr.Contains(callerIpAddress)).ToList();
      }
      OriginatorViewModel orig = (from o in list.OrderByDescending(x => x.TechPrefix.Length)
                                  where calledId.StartsWith(o.TechPrefix)
                                  select o).FirstOrDefault();

      if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<< OriginatorsViewModel.AuthenticateByCallerIpAddressAndTechPrefix() returns {0}", orig != null ? orig.OriginatorId : "null");
      return orig;
    }

    /// <summary>
    /// Searches all tenants and returns the first enabled originator whose caller ID list contains
    /// callerId.
    /// </summary>
    public OriginatorViewModel AuthenticateByCallerId(string callerId)
    {
      lock (OriginatorsForAllTenants)
      {
        return OriginatorsForAllTenants.FirstOrDefault(x => x.Enabled && !string.IsNullOrEmpty(x.AuthCallerIds) && x.AuthCallerIdsArr.Contains(callerId));
      }
    }

        /// <summary>
        /// Credentials are cached regardless of the Enabled flag, so the disabled check happens
        /// here at lookup time. Unknown users and disabled originators both yield null.
        /// </summary>
        public AuthUserCredential AuthenticateBySipAuthUser(string sipAuthUser)
        {
            if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> OriginatorsViewModel.AuthenticateBySipAuthUser(sipAuthUser={0})", sipAuthUser);
            if(
                CredentialsByUserName.TryGetValue(sipAuthUser, out AuthUserCredential auc)
                )
            {
                if(!auc.Originator.Enabled)
                {
                    if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, sipAuthUser, LogLevel.Debug, "<< OriginatorsViewModel.AuthenticateByUser() returns null: originator {0} is disabled", auc.Originator.OriginatorId);
                    return null;
                }
                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, sipAuthUser, LogLevel.Debug, "<< OriginatorsViewModel.AuthenticateByUser() returns {0}",  auc.Originator.OriginatorId);

                return auc;
            }
            if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, sipAuthUser, LogLevel.Debug, "<< OriginatorsViewModel.AuthenticateByUser() returns null");
            return null;
        }

    /// <summary>
    /// The empty-string guard keeps originators without an auth CLD from matching an empty
    /// calledId.
    /// </summary>
    public OriginatorViewModel BeginAuthenticateByCalledIdAndPinCode(string calledId)
    {
      lock (OriginatorsForAllTenants)
      {
        return OriginatorsForAllTenants.FirstOrDefault(x => x.Enabled && !string.IsNullOrEmpty(x.AuthCalledId) && x.AuthCalledId == calledId);
      }
    }

    /// <summary>
    /// Matches calledId against any DID-forwarding entry of an enabled originator, across all
    /// tenants.
    /// </summary>
    public OriginatorViewModel AuthenticateByDidForwardModeAuthCalledId(string calledId)
    {
      lock (OriginatorsForAllTenants)
      {
        return OriginatorsForAllTenants.FirstOrDefault(x => x.Enabled && x.DidForwardModeEntries.Any(y => y.AuthCalledId == calledId));
      }
    }

    /// <summary>
    /// Matches calledId against the UAC registration user name of an enabled originator;
    /// originators with no such user are skipped.
    /// </summary>
    public OriginatorViewModel AuthenticateByUacRegistrationMode(string calledId)
    {
      lock (OriginatorsForAllTenants)
      {
        return OriginatorsForAllTenants.FirstOrDefault(x => x.Enabled && !string.IsNullOrEmpty(x.UacRegistration_User) && x.UacRegistration_User == calledId);
      }
    }

    /// <summary>
    /// Unlike the other lookups, this one has no empty-value guard, so equal empty values would
    /// match.
    /// </summary>
    public OriginatorViewModel AuthenticateByTestCallFromHeader(string testCallFromHeader)
    {
      lock (OriginatorsForAllTenants)
      {
        return OriginatorsForAllTenants.FirstOrDefault(x => x.Enabled && x.TestCallAuthId == testCallFromHeader);
      }
    }

    /// <summary>
    /// OssBssUpdate receives a callback that empties the list, and it runs under the same lock.
    /// When something changed, the credential cache is dropped so that user names are rebuilt from
    /// the new data.
    /// </summary>
    public bool UpdateFromOssBss(XElement root)
    {
      lock (_originatorsForAllTenants)
      {
        bool updated = OssBssUpdate.Apply(this, root, "originators", () => _originatorsForAllTenants.Clear());
        if (updated) ResetCredentialsByUserNameCache();
        return updated;
      }
    }

    /// <summary>
    /// Checks write access, then saves the whole module; the argument does not narrow what is
    /// written.
    /// </summary>
    public void OnOriginatorEdited(OriginatorViewModel originator = null)
    {
      WebThreadContext.AssertWriteAccessForWebAPI();
      StaticObjects.InvokeSaveSettingsModule(this);
    }

    public void OnOriginatorsEdited(params OriginatorViewModel[] originators)
    {
      WebThreadContext.AssertWriteAccessForWebAPI();
      StaticObjects.InvokeSaveSettingsModule(this);
    }    

    /// <summary>
    /// Tries "O1", "O2" and so on, returning the first ID absent in the current tenant. Example:
    /// with O1 and O2 taken it returns "O3". The loop ends because the list is finite.
    /// </summary>
    private string GetNewUniqueOriginatorId()
    {
      int i = 1;
      while (true)
      {
        string id = "O" + i.ToString();
        if (!OriginatorExists(id)) { return id; }
        i += 1;
      }
    }


    /// <summary>
    /// Scoped to the current web tenant, so the same ID in another tenant does not count as a
    /// clash.
    /// </summary>
    internal bool OriginatorExists(string id)
    {
      string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
      lock (_originatorsForAllTenants)
      {
        return _originatorsForAllTenants.Any(x => x.TenantId == tId && x.OriginatorId == id);
      }
    }

    /// <summary>
    /// Returns the smallest positive integer not used as OriginatorIdInt32 in any tenant. Example:
    /// with 1, 2 and 4 in use it returns 3. Each probe rescans the list.
    /// </summary>
    public int GetUniqueIdInt32()
    {
      lock (_originatorsForAllTenants)
      {
        int i = 1;
        while (true)
        {
          if (!_originatorsForAllTenants.Any(x => x.OriginatorIdInt32 == i )) { return i; }
          i += 1;
        }
      }
    }

    /// <summary>
    /// Throws on the first conflicting address; empty entries are skipped by the single-address
    /// overload.
    /// </summary>
    public void AssertAuthIpAddressIsNotUsedByOtherOriginator(string[] authIpAddresses, string techPrefix, OriginatorViewModel thisOriginator)
    {
      foreach (string authIpAddress in authIpAddresses)
      {
        AssertAuthIpAddressIsNotUsedByOtherOriginator(authIpAddress, techPrefix, thisOriginator);
      }
    }

    /// <summary>
    /// A conflict requires the same IP and the same tech prefix on another originator, in any
    /// tenant. The same IP with a different prefix is allowed, because the prefix then tells
    /// callers apart during authentication. Exclusion of thisOriginator is by reference.
    /// </summary>
    public void AssertAuthIpAddressIsNotUsedByOtherOriginator(string authIpAddress, string techPrefix, OriginatorViewModel thisOriginator)
    {
      if (string.IsNullOrEmpty(authIpAddress)) { return; }

      lock (OriginatorsForAllTenants)
      {
        if (OriginatorsForAllTenants.Any(x => x.AuthIpAddressesArr.Contains(authIpAddress) && x.TechPrefix == techPrefix && x != thisOriginator))
        {
          throw new Exception(string.Format("There is another with originator auth. IP address '{0}' and tech. prefix '{1}'. Please use a different tech. prefix", authIpAddress, techPrefix));
        }
      }
    }

    /// <summary>
    /// Unlike the other checks, this one is limited to the originator's own tenant, and it excludes
    /// the originator by ID rather than by reference.
    /// </summary>
    public void AssertAuthPinIsNotUsedByOtherOriginator(string authPin, OriginatorViewModel thisOriginator)
    {
      if (string.IsNullOrEmpty(authPin)) { return; }
      lock (OriginatorsForAllTenants)
      {
        if (OriginatorsForAllTenants.Any(x => x.OriginatorId != thisOriginator.OriginatorId && x.AuthPIN == authPin && x.TenantId == thisOriginator.TenantId))
        {
          throw new Exception(string.Format("There is another originator with auth. PIN code '{0}'. Please use a different tech. prefix", authPin));
        }
      }
    }

    /// <summary>
    /// The value must be unique both as a plain auth CLD and among all DID-forwarding CLDs, because
    /// both are looked up from the same called number.
    /// </summary>
    public void AssertAuthCalledIdIsNotUsedByOtherOriginator(string authCalledId, OriginatorViewModel thisOriginator)
    {
      if (string.IsNullOrEmpty(authCalledId)) { return; }

      lock (OriginatorsForAllTenants)
      {
        if (OriginatorsForAllTenants.Any(x => x != thisOriginator && x.AuthCalledId == authCalledId))
        {
          throw new Exception(string.Format("There is another originator with auth. CLD '{0}'. Please use a different value", authCalledId));
        }
        if (OriginatorsForAllTenants.Any(x => x != thisOriginator && x.DidForwardModeEntries.Any(y => y.AuthCalledId == authCalledId)))
        {
          throw new Exception(string.Format("There is another originator with DID forwarding mode auth. CLD '{0}'. Please use a different value", authCalledId));
        }
      }
    }

    public void AssertAuthCallerIdIsNotUsedByOtherOriginator(string[] callerIds, OriginatorViewModel thisOriginator)
    {
      foreach (string callerId in callerIds)
      {
        AssertAuthCallerIdIsNotUsedByOtherOriginator(callerId, thisOriginator);
      }
    }

    /// <summary>
    /// Checked across all tenants, since AuthenticateByCallerId searches every tenant.
    /// </summary>
    public void AssertAuthCallerIdIsNotUsedByOtherOriginator(string callerId, OriginatorViewModel thisOriginator)
    {
      if (string.IsNullOrEmpty(callerId)) { return; }

      lock (OriginatorsForAllTenants)
      {
        if (OriginatorsForAllTenants.Any(x => x.AuthCallerIdsArr.Contains(callerId) && x != thisOriginator))
        {
          throw new Exception(string.Format("There is another with originator auth. caller ID '{0}'. Please use a different caller ID", callerId));
        }
      }
    }
    
    /// <summary>
    /// Per-web-user form object holding the values typed for the next originator.
    /// </summary>
    public OriginatorViewModel NewOriginator => WebThreadContext.WebUserCommonFields.NewOriginator;


    /// <summary>
    /// Validates before touching the list. It needs write access and a valid, tenant-unique ID. It
    /// also needs either a parent originator or both a routing group and a service plan. The new
    /// originator gets random 8-character web UI credentials and an empty tech prefix, so the IP
    /// conflict check is against empty-prefix originators.
    /// </summary>
    public ICommand AddNewOriginator => new DelegateCommand
                                  (
                                    () =>
                                    {
                                        WebThreadContext.AssertWriteAccessForWebAPI();
                                        string iid = NewOriginator.OriginatorId;
                                        WebThreadContext.AssertValidId(iid);
                                        if (OriginatorExists(iid)) { throw new System.ArgumentException("originator ID must be unique"); }
                                        if(string.IsNullOrEmpty(NewOriginator.ParentOriginatorId))
                                        {
                                            if (string.IsNullOrEmpty(NewOriginator.RoutingGroupId) ||
                                                string.IsNullOrEmpty(NewOriginator.ServicePlanId)
                                                ) { throw new System.ArgumentException("Please select service plan and routing group or parent originator"); }
                                        }


                                        OriginatorViewModel newOriginator = new OriginatorViewModel(_ssk, this, true)
                                        {
                                          _originatorId = iid,
                                          _authIpAddresses = NewOriginator.AuthIpAddresses,
                                          _maxChannelsCount = NewOriginator.MaxChannelsCount,
                                          _parentOriginatorId = NewOriginator.ParentOriginatorId,
                                          _routingGroupId = NewOriginator.RoutingGroupId,
                                          _servicePlanId = NewOriginator.ServicePlanId,
                                          _enabled = true,
                                          _techPrefix = "",
                                          _calledIdPrefixesToRemoveFirst = "",
                                          TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
                                          _webUiUserId = WebThreadContext.RandomString(8),
                                          _webUiPassword = WebThreadContext.RandomString(8)
                                        };
                                        // Gives the originator an initial SIP auth user before it
                                        // joins the list, so the cache reset below picks it up.
                                        newOriginator.AddNewAuthUser("user_", 1);
                                        AssertAuthIpAddressIsNotUsedByOtherOriginator(newOriginator.AuthIpAddressesArr, newOriginator.TechPrefix, newOriginator);
                                        lock (_originatorsForAllTenants)
                                        {
                                          _originatorsForAllTenants.Add(newOriginator);
                                        }
                                        // Adding the originator changes the set of SIP users, so
                                        // the cached dictionary must be rebuilt before the next
                                        // lookup.
                                        ResetCredentialsByUserNameCache();
                                        OnOriginatorEdited(newOriginator);
                                        // Prepares the form for the next entry with a fresh unique
                                        // ID and cleared addresses. This runs after the add, so
                                        // the new ID skips the one just used.
                                        NewOriginator._originatorId = GetNewUniqueOriginatorId();
                                        NewOriginator.AuthIpAddresses = "";


                                        // The custom header tells the web client which details
                                        // page to open, with the ID URL-encoded.
                                        WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/OriginatorDetails.html?originatorId=" + 
                                            HttpUtility.UrlEncode(iid));
                                    });

    /// <summary>
    /// API variant that builds an originator from named string parameters. Absent keys become null.
    /// The channel count defaults to 1, and a non-numeric value makes int.Parse throw. The SIP
    /// user, web UI user, PIN and CLD uniqueness checks run before the originator is added, so a
    /// failure leaves the list unchanged.
    /// </summary>
    public void CreateOriginator(Dictionary<string, string> parameters)
    {
      WebThreadContext.AssertWriteAccessForWebAPI();
      parameters.TryGetValue("originatorId", out string vOriginatorId);
      parameters.TryGetValue("parentOriginatorId", out string vParentOriginatorId);
      parameters.TryGetValue("maxChannelsCount", out string vMaxChannelsCount);
      parameters.TryGetValue("webUiUserId", out string vWebUiUserId);
      parameters.TryGetValue("webUiPassword", out string vWebUiPassword);
      parameters.TryGetValue("authUser", out string vAuthUser);
      parameters.TryGetValue("authPassword", out string vAuthPassword);
      parameters.TryGetValue("balance", out string vBalance);
      parameters.TryGetValue("maxCredit", out string vMaxCredit);
      parameters.TryGetValue("customCallerId", out string vCustomCallerId);
      parameters.TryGetValue("address", out string vAddress);
      parameters.TryGetValue("email", out string vEmail);
      parameters.TryGetValue("customerName", out string vCustomerName);
      if (OriginatorExists(vOriginatorId)) { throw new System.ArgumentException("originator ID must be unique"); }
      OriginatorViewModel newOriginator = new OriginatorViewModel(_ssk, this, true)
      {
        _originatorId = vOriginatorId,
        _authIpAddresses = "",
        _maxChannelsCount = int.Parse(vMaxChannelsCount ?? "1"),
        _enabled = true,
        _techPrefix = "",
        _calledIdPrefixesToRemoveFirst = "",
        TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
        _webUiUserId = vWebUiUserId,
        _webUiPassword = vWebUiPassword,
        _authorizeByUserAndPassword = true,
        Balance = DecimalEx.Parse( vBalance),
        _maxCredit = DecimalEx.Parse( vMaxCredit),
        _parentOriginatorId = vParentOriginatorId,
        _customCallerId = vCustomCallerId,
        _address = vAddress,
        _customerName = vCustomerName,
        _email = vEmail
      };
      newOriginator.AuthUsers.Add( new AuthUserCredential(newOriginator, vAuthUser, vAuthPassword, "" ));
      MainViewModel.Instance.AssertUniqueSipAuthUser(vAuthUser);
      MainViewModel.Instance.AssertUniqueWebUiAuthUser(vWebUiUserId);
      AssertAuthPinIsNotUsedByOtherOriginator(newOriginator.AuthPIN, newOriginator);
      AssertAuthCalledIdIsNotUsedByOtherOriginator(newOriginator.AuthCalledId, newOriginator);
      lock (_originatorsForAllTenants)
      {
        _originatorsForAllTenants.Add(newOriginator);
      }
      ResetCredentialsByUserNameCache();
      OnOriginatorEdited(newOriginator);
    }

    /// <summary>
    /// Looks up the originator in the caller's tenant and formats the balance with en-US culture,
    /// so the decimal separator is always a dot.
    /// </summary>
    public string GetBalance(Dictionary<string, string> parameters)
    {      
      WebThreadContext.AssertWriteAccessForWebAPI();
      parameters.TryGetValue("originatorId", out string originatorId);
      string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
      OriginatorViewModel originator = _originatorsForAllTenants.FirstOrDefault(x => x.TenantId == tId && x.OriginatorId == originatorId);
      if (originator == null) { throw new System.ArgumentException("originator is not found by ID " + originatorId); }
      return Convert.ToString(originator.Balance, StaticObjects.CultureInfoEnUs);
    }

    /// <summary>
    /// The value is parsed with DecimalEx and may be negative. The originator's AddBalance computes
    /// the new total, which is returned in en-US format.
    /// </summary>
    public string AddBalance(Dictionary<string, string> parameters)
    {
      WebThreadContext.AssertWriteAccessForWebAPI();
      parameters.TryGetValue("originatorId", out string originatorId);
      parameters.TryGetValue("value", out string sVal);
      string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
      OriginatorViewModel originator = _originatorsForAllTenants.FirstOrDefault(x => x.TenantId == tId && x.OriginatorId == originatorId);
      if (originator == null) { throw new System.ArgumentException("originator is not found by ID " + originatorId); }
      decimal val = DecimalEx.Parse( sVal);
      decimal newBalance = originator.AddBalance(val);
      return Convert.ToString(newBalance, StaticObjects.CultureInfoEnUs);
    }

    /// <summary>
    /// Quick pre-check that decides whether an INVITE merits full authentication. It returns true
    /// for a test-call header, or when any enabled originator matches by IP (password-less only),
    /// auth CLD, DID-forwarding CLD or caller ID. Otherwise, and on any exception, it returns
    /// false.
    /// </summary>
    public bool AcceptInviteWithFurtherAuthentication(string ipAddress, string from, string to, bool testCallFromHeaderExists)
    {
      try
      {
        if (OriginatorsForAllTenants == null) { return false; }

        if (testCallFromHeaderExists) { return true; }

        string fromUser = SipCallUri.ParseUri(from).User;
        string toUser = SipCallUri.ParseUri(to).User;
        lock (OriginatorsForAllTenants)
        {
          foreach (OriginatorViewModel originator in OriginatorsForAllTenants)
          {
            if (originator.Enabled)
            {
              // IP alone is accepted only for originators that do not require user and password;
              // the others are left to digest authentication.
              if (!originator.AuthorizeByUserAndPassword && originator.AuthIpAddressesArr.Contains(ipAddress)) { return true; }
              if (!string.IsNullOrEmpty(originator.AuthCalledId) && toUser != null && toUser == originator.AuthCalledId) { return true; }
              if (toUser != null)
              {
                if (originator.DidForwardModeEntries.Any(x => x.AuthCalledId == toUser)) { return true; }
              }
              if (originator.AuthCallerIds != null && originator.AuthCallerIdsArr.Contains(fromUser)) { return true; }
            }
          }
        }
      }
      catch (System.ArgumentException ex) { Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "error in AcceptInviteWithFurtherAuthentication(): {0}", ex.Message); }
      catch (Exception ex) { Logs.OnException(ex); }
      return false;
    }

    /// <summary>
    /// Lazily built cache of SIP user name to credential. Null means it must be rebuilt on next
    /// access.
    /// </summary>
    Dictionary<string, AuthUserCredential> _credentialsByUserName = null;
    /// <summary>
    /// Rebuilds from originators that authorize by user and password. For a duplicate user name the
    /// first originator in list order wins. The finished dictionary is published under the lock,
    /// but a reader may return its own freshly built copy.
    /// </summary>
    private Dictionary<string, AuthUserCredential> CredentialsByUserName
    {
      get
      {
        if (_credentialsByUserName != null) { return _credentialsByUserName; }
        Dictionary<string, AuthUserCredential> d = new Dictionary<string, AuthUserCredential>();
        lock (_originatorsForAllTenants)
        {
          foreach (OriginatorViewModel originator in _originatorsForAllTenants)
          {
            if (!originator.AuthorizeByUserAndPassword) continue;
            foreach (AuthUserCredential auc in originator.AuthUsers)
            {
              if (!d.ContainsKey(auc._user)) // two or more originators might have the same user-password pair. in this case use only the first entry 
              {
                d.Add(auc._user, auc);
              }
            }
          }
          _credentialsByUserName = d;
        }
        return d;
      }
    }

    public bool AuthUserExists(string userName)
    {
      return CredentialsByUserName.ContainsKey(userName);
    }

    /// <summary>
    /// Must be called after any change to originators or their auth users; otherwise lookups keep
    /// returning the old credentials.
    /// </summary>
    public void ResetCredentialsByUserNameCache()
    {
      _credentialsByUserName = null;
    }
    public AuthUserCredential TryGetAuthUserCredentialByAuthUser(string authUser)
    {
      if (CredentialsByUserName.TryGetValue(authUser, out AuthUserCredential credential))
      {
        return credential;
      }
      return null;
    }

    /// <summary>
    /// Returns the originator and password without checking Enabled, unlike
    /// AuthenticateBySipAuthUser. Both outputs are null when the user is unknown.
    /// </summary>
    public OriginatorViewModel TryGetOriginatorByAuthUser(string authUser, out string authPassword)
    {
      if (CredentialsByUserName.TryGetValue(authUser, out AuthUserCredential credential))
      {        
        authPassword = credential.Password;
        return credential.Originator;        
      }
      authPassword = null;
      return null;
    }

    /// <summary>
    /// Runs each originator's per-second work under the list lock. An exception is logged and ends
    /// that tick's loop, so later originators wait for the next tick.
    /// </summary>
    public void OnTimer1S()
    {
      try
      {
        lock (_originatorsForAllTenants)
        {
          foreach (OriginatorViewModel originator in _originatorsForAllTenants)
          {
            originator.OnTimer1S();
          }
        }
      }
      catch (Exception ex)
      {
        Logs.OnException(ex);
      }
    }

    /// <summary>
    /// Same pattern for the ten-minute tick: the work runs under the lock, and an exception stops
    /// that round.
    /// </summary>
    public void OnTimer10M()
    {
      try
      {
        lock (_originatorsForAllTenants)
        {
          foreach (OriginatorViewModel originator in _originatorsForAllTenants)
          {
            originator.OnTimer10M();
          }
        }
      }
      catch (Exception ex)
      {
        Logs.OnException(ex);
      }
    }

  }
}
