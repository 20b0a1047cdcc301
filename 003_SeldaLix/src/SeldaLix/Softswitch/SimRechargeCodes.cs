/*
 * Keeps SIM recharge codes directly in the settings XML as "c" elements under "simRechargeCodes",
 * with no in-memory list. SimRechargeCodesViewModel rereads one tenant's codes every time
 * SimRechargeCodes is enumerated. It adds codes entered in a form and hands out an unused code for
 * an operator. SimRechargeCodeViewModel converts a code to and from XML, and it updates or deletes
 * its own element, found by id. RemoverForTenant is a settings module whose Save strips out every
 * code of one tenant.
 */
using PeterO.Cbor;
using SeldaLix.WebServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
  public class SimRechargeCodesViewModel
  {
    public SimRechargeCodesViewModel(string tenantId)
    {
      _tenantId = tenantId;
    }

    public IEnumerable<SimRechargeCodeViewModel> SimRechargeCodes
    {
      get
      {
        // The list is built lazily and parsed again on each enumeration, so each returned object
        // is a new instance. Changing its properties does not change the settings unless
        // MarkAsUsed or Remove is called on it.
        var t = StaticObjects.XmlSettingsDocument_readonly.Root.Element("simRechargeCodes");
        if (t != null)
          foreach (var c in t.Elements("c"))
          {
            var e = SimRechargeCodeViewModel.FromXml(c);
            if (e.TenantId == _tenantId)
              yield return e;
          }
      }
    }

    /// <summary>
    /// The returned module has an empty Load and removes the tenant's codes in its Save, so it only
    /// acts when it is used in a settings save.
    /// </summary>
    public static ISettingsModule GetRemoverForTenant(string tenantId) => new RemoverForTenant(tenantId);

    public SimRechargeCodeViewModel NewSimRechargeCodeToAdd
    {
      get { return _newSimRechargeCodeToAdd; }
    }

    public ICommand AddNewSimRechargeCode
    {
      get
      {
        return new SIP.MvvmLevel.DelegateCommand(() =>
        {
          WebThreadContext.AssertWriteAccessForWebAPI();
          if (string.IsNullOrEmpty(_newSimRechargeCodeToAdd.Code))
            throw new ApplicationException("Please enter code");
          if (string.IsNullOrEmpty(_newSimRechargeCodeToAdd.OperatorId))
            throw new ApplicationException("Please select operator");

          // The new GUID is the key that MarkAsUsed and Remove later use to find this element in
          // the document.
          var newCode = new SimRechargeCodeViewModel
          {
            Code = _newSimRechargeCodeToAdd.Code,
            OperatorId = _newSimRechargeCodeToAdd.OperatorId,
            TenantId = _tenantId,
            Id = Guid.NewGuid().ToString(),
            CreatedTime = SIP.MvvmLevel.MainViewModel.Instance.DateTimeNowNonInterrupted
          };
          // Only Code is cleared, so the selected operator stays for the next entry.
          _newSimRechargeCodeToAdd.Code = "";

          StaticObjects.InvokeDirectSettingsModificationAndSave((doc) =>
          {
            var n = doc.Root.Element("simRechargeCodes");
            // The container element is created when the first code is added.
            if (n == null)
            {
              n = new XElement("simRechargeCodes");
              doc.Root.Add(n);
            }
            n.Add(newCode.ToXml());
          });
        });
      }
    }

    /// <summary>
    /// returns a not used recharge code of the operator; returns null if not found
    /// </summary>
    public SimRechargeCodeViewModel TryGetSimRechargeCode(string operatorId)
    {
      // Picks the first unused code in document order, which is the oldest added, since new codes
      // are appended. The code is not marked as used here; the caller must call MarkAsUsed, or the
      // same code is returned again.
      var v = SimRechargeCodes.FirstOrDefault(x => !x.UsedTime.HasValue && x.OperatorId == operatorId);
      if (v == null)
        return null;

      Logs.WriteToLog(LogModule.sim, _tenantId, LogLevel.Debug, "<< GetSimRechargeCode() returns {0}", v.Code);
      return v;
    }


    class RemoverForTenant : ISettingsModule
    {
      public RemoverForTenant(string tenantId)
      {
        _tenantId = tenantId;
      }

      void ISettingsModule.Load(XDocument settings)
      {
      }

      void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
      {
        var e = settings.Root.Element("simRechargeCodes");
        if (e != null)
          foreach (var c in e.Elements("c").ToList())
            if ((string)c.Attribute("tenantId") == _tenantId)
              c.Remove();
      }

      private string _tenantId;
    }



    private readonly string _tenantId;
    private SimRechargeCodeViewModel _newSimRechargeCodeToAdd = new SimRechargeCodeViewModel();
  }


  /// <summary>
  /// One recharge code as a row in the web table; its properties mirror the attributes of one "c"
  /// element.
  /// </summary>
  public class SimRechargeCodeViewModel : SIP.MvvmLevel.BaseNotify, IDataElementForHtmlTable
  {
    public string Id { get; set; }
    public string TenantId { get; set; }
    public string OperatorId { get; set; }
    public string Code { get; set; }
    public DateTime CreatedTime { get; set; }
    public DateTime? UsedTime { get; set; }
    public string UsedByICCID { get; set; }

    string IDataElementForHtmlTable.HtmlTableHeader
    {
      get { return "<tr><th>Operator</th><th>USSD</th><th>Created at</th><th>Used at</th><th>Used by SIM</th><th></th></tr>"; }
    }
    string IDataElementForHtmlTable.HtmlTableRow
    {
      // Each s3Text is bound to the property of the same name, and the delete button runs the
      // Remove command and then refreshes the table.
      get { return "<tr><td><s3Text value='OperatorId' /></td><td><s3Text value='Code' /></td><td><s3Text value='CreatedTime' /></td><td><s3Text value='UsedTime' /></td><td><s3Text value='UsedByICCID' /></td><td><s3Button text='delete' command='Remove' refreshTable='true'  confirmation='Do you really want to delete the item?' /></td></tr>"; }
    }
    string IDataElementForHtmlTable.Id => Id;


    public XElement ToXml()
    {
      // Null strings are written as "", so a code read back through FromXml has "" instead of null
      // for these fields; Id has no such fallback.
      return new XElement("c",
        new XAttribute("id", Id),
        new XAttribute("tenantId", TenantId ?? ""),
        new XAttribute("operatorId", OperatorId ?? ""),
        new XAttribute("code", Code ?? ""),
        XmlHelper.ToXAttribute(CreatedTime, "createdTime"),
        XmlHelper.ToXAttribute(UsedTime, "usedTime"),
        new XAttribute("usedByICCID", UsedByICCID ?? "")
      );
    }

    public static SimRechargeCodeViewModel FromXml(XElement e)
    {
      return new SimRechargeCodeViewModel
      {
        Id = (string)e.Attribute("id"),
        TenantId = (string)e.Attribute("tenantId") ?? "",
        OperatorId = (string)e.Attribute("operatorId") ?? "",
        Code = (string)e.Attribute("code") ?? "",
        CreatedTime = XmlHelper.ToDateTime(e.Attribute("createdTime")),
        UsedTime = XmlHelper.ToDateTimeNullable(e.Attribute("usedTime")),
        UsedByICCID = (string)e.Attribute("usedByICCID") ?? "",
      };
    }

    /// <summary>
    /// Sets the properties on this object and then on the element with the same id in the settings
    /// document; if no element has that id, only the object changes.
    /// </summary>
    public void MarkAsUsed(string iccid)
    {
      WebThreadContext.AssertWriteAccessForWebAPI();
      this.UsedByICCID = iccid;
      this.UsedTime = SIP.MvvmLevel.MainViewModel.Instance.DateTimeNowNonInterrupted;

      StaticObjects.InvokeDirectSettingsModificationAndSave(doc =>
      {
        var x = doc.Root.Element("simRechargeCodes");
        if (x != null)
        {
          var e = x.Elements().FirstOrDefault(xx => (string)xx.Attribute("id") == this.Id);
          if (e != null)
          {
            e.SetAttributeValue("usedByICCID", iccid);
            // The existing usedTime attribute is removed before the new one is added, because
            // XElement.Add throws when an attribute with the same name already exists.
            var a = e.Attribute("usedTime");
            if (a != null)
              a.Remove();
            e.Add(XmlHelper.ToXAttribute(this.UsedTime, "usedTime"));
          }
        }
      });
    }


    public ICommand Remove
    {
      get
      {
        return new SIP.MvvmLevel.DelegateCommand(() =>
        {
          WebThreadContext.AssertWriteAccessForWebAPI();
          StaticObjects.InvokeDirectSettingsModificationAndSave(doc =>
          {
            var x = doc.Root.Element("simRechargeCodes");
            if (x != null)
            {
              // The element is matched by id among all children of the container, not only the "c"
              // elements.
              var e = x.Elements().FirstOrDefault(xx => (string)xx.Attribute("id") == this.Id);
              if (e != null)
                e.Remove();
            }
          });
        });
      }
    }
  }
}
