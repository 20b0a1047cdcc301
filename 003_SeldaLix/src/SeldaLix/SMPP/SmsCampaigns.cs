/*
 * Keeps the SMS campaigns in a list shared by web requests and a timer thread, and guards it with
 * a reader-writer lock. The constructor registers with StaticObjects as a settings module. Load
 * then fills the list from the "smsCampaigns" XML element, and Save writes that element back. The
 * web add command checks the per-user draft campaign, appends a copy to the list and persists the
 * change through OnSmsCampaignEdited. A one-second timer callback passes the tick on to each
 * campaign while holding the read lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Xml.Linq;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using SeldaLix.SIP;

namespace SeldaLix.SMPP
{
    public class SmsCampaigns : ISettingsModule, IDisposable
    {
        public IEnumerable<SmsCampaign> SmsCampaignsForWebUI
        {
            get
            {
                // Only campaigns whose TenantId equals the caller's tenant are returned, and for
                // admin that means an empty TenantId. ToList copies the sorted result while the
                // lock is still held, so callers enumerate it after the lock is released.
                SmsCampaignsLock.AcquireReaderLock(5000);
                try
                {
                    string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                    return SmsCampaignsList.Where(x => x.TenantId == tId).OrderBy(x => x.SmsCampaignId).ToList();
                }
                finally { SmsCampaignsLock.ReleaseReaderLock(); }
            }
        }

        public bool SmsCampaignExists(string id)
        {
            string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            SmsCampaignsLock.AcquireReaderLock(5000);
            try
            {
                return SmsCampaignsList.Any(x => x.TenantId == tId && x.SmsCampaignId == id);
            }
            finally { SmsCampaignsLock.ReleaseReaderLock(); }
        }

        /// <summary>
        /// Every access to SmsCampaignsList in this class takes this lock. The waits are 1 to 10
        /// seconds, and ReaderWriterLock throws instead of blocking forever when a wait runs out.
        /// </summary>
        public readonly System.Threading.ReaderWriterLock SmsCampaignsLock = new ReaderWriterLock();
        public readonly List<SmsCampaign> SmsCampaignsList = new List<SmsCampaign>();

        /// <summary>
        /// The draft is read from the current web user's common fields, not from this shared
        /// object.
        /// </summary>
        public SmsCampaign NewSmsCampaign { get { return WebThreadContext.WebUserCommonFields.NewSmsCampaign; } }

        public SmsCampaigns()
        {
            // register itself to receive load and save settings from the Config module
            StaticObjects.RegisterSettingsModule(this);
        }

        public ICommand AddNewSmsCampaign
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    var id = NewSmsCampaign.SmsCampaignId;
                    WebThreadContext.AssertValidId(id);

                    if (string.IsNullOrEmpty(NewSmsCampaign.McId))
                        throw new ArgumentException("Please select MC");

                    if (SmsCampaignExists(id))
                        throw new ArgumentException("SMS campaign ID must be unique");

                    // The stored campaign gets its own script element, re-parsed from the draft's
                    // text. Later edits to the draft therefore cannot change it. It always starts
                    // disabled.
                    SmsCampaign smsc = new SmsCampaign()
                    {
                        TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
                        _smsCampaignId = id,
                        _callxmlScript = XElement.Parse(NewSmsCampaign.CallxmlScript.ToString()),
                        _maxMps = NewSmsCampaign.MaxMps,
                        _enabled = false
                    };

                    // The write-access check runs before the list is changed, so a refused request
                    // leaves no campaign behind.
                    WebThreadContext.AssertWriteAccessForWebAPI();

                    SmsCampaignsLock.AcquireWriterLock(10000);
                    try
                    {
                        SmsCampaignsList.Add(smsc);
                    }
                    finally { SmsCampaignsLock.ReleaseWriterLock(); }

                    // A real, non-draft campaign is passed here, so the settings save goes ahead.
                    OnSmsCampaignEdited(smsc);

                    // The draft is reset only after a successful add, so a failed check keeps what
                    // the user typed.
                    NewSmsCampaign.InitializeDefaultFieldsForNewItem();

                    // The response header sends the browser to the new campaign's details page,
                    // with the ID URL-encoded. If there is no current response, no header is sent.
                    WebThreadContext.CurrentResponse?.AddHeader("S3-Redirect", "/SmsCampaignDetails.html?id=" + System.Web.HttpUtility.UrlEncode(id));
                });
            }
        }

        void ISettingsModule.Load(XDocument settings)
        {
            // Loaded campaigns are appended, and existing entries are not cleared. If the element
            // is missing, the list stays unchanged.
            XElement xe1 = settings.Root.Element("smsCampaigns");
            if (xe1 != null)
            {
                SmsCampaignsLock.AcquireWriterLock(1000);
                try
                {
                    foreach (XElement xe2 in xe1.Elements("smsCampaign"))
                    {
                        SmsCampaign smsc = SmsCampaign.FromXml(xe2);
                        SmsCampaignsList.Add(smsc);
                    }
                }
                finally { SmsCampaignsLock.ReleaseWriterLock(); }
            }
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            XElement smsCampaignsXml = new XElement("smsCampaigns");
            SmsCampaignsLock.AcquireReaderLock(10000);
            try
            {
                foreach (SmsCampaign smsc in SmsCampaignsList) { smsCampaignsXml.Add(smsc.ToXml()); }
            }
            finally { SmsCampaignsLock.ReleaseReaderLock(); }

            // The old element is removed before the new one is added, so the root keeps a single
            // smsCampaigns element, now placed last.
            XElement old = settings.Root.Element("smsCampaigns");
            if (old != null)
                XmlHelper.RemoveWithNextWhitespace(old);
            settings.Root.Add(smsCampaignsXml);
        }

        public void OnSmsCampaignEdited(SmsCampaign smsc)
        {
            // The form draft uses this flag, so editing its fields never saves settings.
            if (smsc.InstanceToAddNewItems == true)
                return;

            WebThreadContext.AssertWriteAccessForWebAPI();

            StaticObjects.InvokeSaveSettingsModule(this);
        }

        public void OnTimer1s_sskThread()
        {
            // A lock timeout or an exception from any campaign is logged, so the timer thread
            // keeps running. A throw partway through skips the remaining campaigns for this tick.
            try
            {
                SmsCampaignsLock.AcquireReaderLock(1000);
                try
                {
                    foreach (SmsCampaign smsc in SmsCampaignsList)
                    {
                        smsc.OnTimer1S();
                    }
                }
                finally { SmsCampaignsLock.ReleaseReaderLock(); }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, null, null, true);
            }
        }

        public void Dispose()
        {
        }
    }
}
