/*
 * Keeps one shared list of gateways for all tenants and loads it from, and saves it to, the
 * "gateways" element of the settings document. It also gives each web request views filtered to
 * what that request may see. A request sees the gateways whose TenantId matches the current
 * tenant, which is empty for the admin. When the current employee has a set of allowed IDs, only
 * gateways in that set are shown, sorted by ID. Adding a gateway checks the NewGateway form,
 * appends the gateway, saves the module through OnGatewayEdited and clears the form. A one-second
 * timer drives the remote control server and each gateway's SIM management procedure, while static
 * counters limit how many SIM management threads run.
 */
using PeterO.Cbor;
using SeldaLix.WebServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SeldaLix.Softswitch
{
  public class GatewaysViewModel : ISettingsModule
  {
    public GatewaysViewModel(SoftswitchKernel ssk)
    {
      StaticObjects.RegisterSettingsModule(this);
      SSK = ssk;
      GoipRemoteControlServer = new GoipRemoteControlServer();
    }

    /// <summary>
    /// The server the GoIP gateways connect to (listens when SIM management is on).
    /// </summary>
    public readonly GoipRemoteControlServer GoipRemoteControlServer;

    void ISettingsModule.Load(XDocument settings)
    {
      var e = settings.Root.Element("gateways");
      if (e != null)
      {
        // Each gateway child becomes a GatewayViewModel appended to the list; the list is not
        // cleared first and duplicate IDs are not checked here.
        foreach (var c in e.Elements("gateway"))
        {
          var s = GatewayViewModel.FromXml(this, c);
          _gatewaysForAllTenants.Add(s);
        }
      }
    }

    void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
    {
      // Saves triggered by the timer are skipped, so the gateway list is only written when a save
      // is invoked directly, for example through OnGatewayEdited.
      if (invokedOnTimer)
        return;

      var g = new XElement("gateways");
      foreach (var x in this._gatewaysForAllTenants)
        g.Add(x.ToXml());
      // The old element and its trailing whitespace are removed before the new one is appended, so
      // the "gateways" element ends up last under the root.
      var g2 = settings.Root.Element("gateways");
      if (g2 != null)
        XmlHelper.RemoveWithNextWhitespace(g2);
      settings.Root.Add(g);
    }

    public void Dispose()
    {
      // If one gateway's Dispose throws, the remaining gateways and the server are not disposed;
      // the exception is only logged.
      try
      {
        foreach (var x in this._gatewaysForAllTenants)
          x.Dispose();
        GoipRemoteControlServer.Dispose();
      }
      catch (Exception e2)
      {
        Logs.OnException(e2, null, "disposing GoipRemoteControlServer");
      }
    }

    public List<GatewayViewModel> GatewaysForAllTenants
    {
      get { return _gatewaysForAllTenants; }
    }

    public IEnumerable<GatewayViewModel> Gateways
    {
      get
      {
        // The admin gets an empty tenant ID, so the admin sees only gateways whose TenantId is
        // empty, not the gateways of every tenant.
        var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
        var a = _gatewaysForAllTenants.Where(x => x.TenantId == tenantId);


        var employee = WebThreadContext.CurrentEmployee;
        if (employee != null)
        {
          var gwIds = employee.AllowedGatewayIdsHS;
          // A null set means no restriction, while an empty set filters out every gateway.
          if (gwIds != null)//case of empty selection processed on UI
            a = a.Where(x => gwIds.Contains(x.GatewayId));
        }

        return a.OrderBy(x => x.GatewayId);
      }
    }

    public IEnumerable<string> GatewayIds
    {
      get
      {
        return this.Gateways.Select(x => x.GatewayId);
      }
    }

    public IEnumerable<string> GatewayIdsWithEmpty
    {
      get
      {
        // Union also removes duplicates, so "" appears once and at the end, after the sorted IDs.
        return this.Gateways.Select(x => x.GatewayId).Union(new string[] { "" });
      }
    }


    public IEnumerable<string> GatewayAndChannelsStrsWithEmpty
    {
      get
      {
        // Yields entries such as "gw1:3" for channel 3 of gateway "gw1", followed by one final
        // empty entry.
        foreach (var gw in this.Gateways)
          foreach (var c in gw.Channels)
            yield return gw.GatewayId + ":" + c.Id.ToString();

        yield return "";
      }
    }

    public void OnTimer1S()
    {
      GoipRemoteControlServer.OnTimer1S();
      try
      {
        #region process
        // The loop works on a shuffled copy because it stops at the first gateway whose procedure
        // returns true; random order lets every gateway get its turn over many ticks.
        var gws = this._gatewaysForAllTenants.ToList();
        ListProcedures.Shuffle(gws);

        foreach (var gw in gws)
        {
          var t = gw.TenantNullable;
          if (t != null)
          {
            if (t.TrialIsExpired)
              continue;

            if (gw.OnTimer1S_SimManagementMainTimerProcedure())
              break;
          }
          else
            Logs.WriteToLog(LogModule.sim, gw, LogLevel.Warning, "tenant is not found for gateway");
        }
        #endregion
      }
      catch (Exception x)
      {
        // An exception from one gateway ends processing of the remaining gateways for this tick.
        Logs.OnException(x);
      }
    }

    public void OnGatewayEdited(GatewayViewModel gateway = null)
    {
      WebThreadContext.AssertWriteAccessForWebAPI();

      StaticObjects.InvokeSaveSettingsModule(this);
    }


    /// <summary>
    /// Builds the tenant ID followed by 10 random characters and retries until no gateway of any
    /// tenant has that RcsId.
    /// </summary>
    private string GetNewRcsId(string tenantId)
    {
      string id;
      do
      {
        id = tenantId + WebThreadContext.RandomString(10);
      }
      while (this._gatewaysForAllTenants.Any(x => x.RcsId == id));

      return id;
    }

    /// <summary>
    /// Uniqueness is checked only within the current tenant, so two tenants may each have a gateway
    /// with the same ID.
    /// </summary>
    private bool GatewayExists(string id)
    {
      var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
      return _gatewaysForAllTenants.Any((x) => x.TenantId == tId && x.GatewayId == id);
    }


    /// <summary>
    /// The form object comes from per-user web fields, so each web user fills in a separate
    /// new-gateway form.
    /// </summary>
    public GatewayViewModel NewGateway
    {
      get { return WebThreadContext.WebUserCommonFields.NewGateway; }
    }
    public ICommand AddNewGateway
    {
      get
      {
        return new SIP.MvvmLevel.DelegateCommand(() =>
        {
          WebThreadContext.AssertWriteAccessForWebAPI();

          var id = NewGateway.GatewayId;
          WebThreadContext.AssertValidId(id);
          if (id.Contains(" "))
            throw new ArgumentException("ID must not contain space characters");

          if (GatewayExists(id))
            throw new ArgumentException("gateway ID must be unique");

          if (string.IsNullOrEmpty(NewGateway.WebUiAuthUser))
            throw new ArgumentException("web UI auth. user is required");
          if (string.IsNullOrEmpty(NewGateway.WebUiAuthPassword))
            throw new ArgumentException("web UI auth. password is required");
          if (string.IsNullOrEmpty(NewGateway.Vendor))
            throw new ArgumentException("vendor is required");
          if (string.IsNullOrEmpty(NewGateway.LocationId))
            throw new ArgumentException("Location is required");

          // The new gateway belongs to the current tenant and gets a fresh unique RcsId and a
          // random 10-character SIP password.
          var gw = new GatewayViewModel(id, this)
          {
            TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
            _directWebUiUrl = NewGateway.DirectWebUiUrl,
            _webUiAuthPassword = NewGateway.WebUiAuthPassword,
            _webUiAuthUser = NewGateway.WebUiAuthUser,
            _vendor = NewGateway.Vendor,
            _locationId = NewGateway.LocationId,
            _rcsId = this.GetNewRcsId(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin),
            SipAuthPasswordForRegisters = WebThreadContext.RandomString(10)
          };

          _gatewaysForAllTenants.Add(gw);
          this.OnGatewayEdited(gw);

          // The form is cleared only after the save; Vendor is left as it was, so it stays
          // selected for the next entry.
          NewGateway.GatewayId = "";
          NewGateway._directWebUiUrl = "";
          NewGateway._webUiAuthUser = "";
          NewGateway._webUiAuthPassword = "";
          NewGateway._locationId = "";

          // The client is redirected to the detail page of the new gateway, with the ID
          // URL-encoded.
          WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/GatewayDetails.html?gatewayId=" + HttpUtility.UrlEncode(id));
        });
      }
    }



    #region SIM management threads
    private static int _simManagementThreadsCount = 0;
    private static readonly HashSet<string> _simManagementThreadsDescriptions = new HashSet<string>();

    /// <summary>
    /// Above 4 running threads a warning is logged, and above 10 the start is refused with false.
    /// For example, with a count of 7 the method warns and the count becomes 8, while with 11 it
    /// returns false and changes nothing. Equal descriptions are stored once.
    /// </summary>
    public static bool OnStartedSimManagementThread(string uniqueThreadDescription)
    {
      #region start thread only if number of running threads is small
      if (_simManagementThreadsCount > 4)
      {
        string c;
        lock (_simManagementThreadsDescriptions)
          c = string.Join(";", _simManagementThreadsDescriptions);

        if (_simManagementThreadsCount > 10)
        {
          Logs.WriteToLog(LogModule.sim, null, LogLevel.Error, "can't start SIM management thread: overload. threads: " + c);
          return false;
        }
        else
          Logs.WriteToLog(LogModule.sim, null, LogLevel.Warning, "SIM management threads count = {0}: {1}", _simManagementThreadsCount, c);
      }
      #endregion

      Interlocked.Increment(ref _simManagementThreadsCount);
      lock (_simManagementThreadsDescriptions)
      {
        if (!_simManagementThreadsDescriptions.Contains(uniqueThreadDescription))
          _simManagementThreadsDescriptions.Add(uniqueThreadDescription);
      }

      return true;
    }

    /// <summary>
    /// Call this only after a start that returned true, because a refused start does not increment
    /// the count. The description is removed even if another running thread registered the same
    /// one.
    /// </summary>
    public static void OnStoppedSimManagementThread(string uniqueThreadDescription)
    {
      Interlocked.Decrement(ref _simManagementThreadsCount);

      lock (_simManagementThreadsDescriptions)
        _simManagementThreadsDescriptions.Remove(uniqueThreadDescription);
    }
    #endregion


    /// <summary>
    /// All tenants share this list; the views filter it by TenantId.
    /// </summary>
    private readonly List<GatewayViewModel> _gatewaysForAllTenants = new List<GatewayViewModel>();

    public readonly SoftswitchKernel SSK;
  }
}
