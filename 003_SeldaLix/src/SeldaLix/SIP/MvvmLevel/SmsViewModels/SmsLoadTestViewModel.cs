/*
 * Edits and runs an SMS load test through two entries in the shared SMPP module: a client
 * connection entry with id LoadTestMc and an SMS campaign with id LoadTestSmsCampaign that points
 * at it. Every property getter looks its entry up without creating it and returns null when it is
 * absent. Every setter looks it up with creation allowed, so the first write creates the entry.
 * StartTest validates the connection fields, caps the rate, then enables the connection and the
 * campaign. StopTest disables them in the reverse order. OnInitialized writes demo defaults only
 * for entries that do not exist yet.
 */
using SeldaLix.SMPP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace SeldaLix.SIP.MvvmLevel.SmsViewModels
{
    public class SmsLoadTestViewModel : BaseNotify
    {
        public const string LoadTestMcId = "LoadTestMc";
        public const string LoadTestSmsCampaignId = "LoadTestSmsCampaign";
        /// <summary>
        /// Applied only in StartTest: a target of 8 is rewritten to 5 before the test starts, while
        /// the setter itself accepts any value.
        /// </summary>
        const double MaxLicensedTargetMessagesPerSecond = 5;

        public string McHostName
        {
            get => GetLoadTestMc(false)?.RemoteHost;
            set
            {
                GetLoadTestMc(true).RemoteHost = value;
                RaisePropertyChanged(() => McHostName);
            }
        }
        public int? McPort
        {
            get => GetLoadTestMc(false)?.RemotePort;
            set
            {
                // A null port is stored as 0, because RemotePort is not nullable.
                GetLoadTestMc(true).RemotePort = value.GetValueOrDefault();
                RaisePropertyChanged(() => McPort);
            }
        }
        public string SystemId
        {
            get => GetLoadTestMc(false)?.SystemId;
            set
            {
                GetLoadTestMc(true).SystemId = value;
                RaisePropertyChanged(() => SystemId);
            }
        }
        public string Password
        {
            get => GetLoadTestMc(false)?.Password;
            set
            {
                GetLoadTestMc(true).Password = value;
                RaisePropertyChanged(() => Password);
            }
        }
        public int? NumberOfBinds
        {
            get => GetLoadTestMc(false)?.MaxConnections;
            set
            {
                GetLoadTestMc(true).MaxConnections = value.GetValueOrDefault();
                RaisePropertyChanged(() => NumberOfBinds);
            }
        }
        public int? MaxPendingSubmitsCount
        {
            get => GetLoadTestMc(false)?.MaxPendingSubmitsCount;
            set
            {
                GetLoadTestMc(true).MaxPendingSubmitsCount = value.GetValueOrDefault();
                RaisePropertyChanged(() => MaxPendingSubmitsCount);
            }
        }

        public string SourceAddress
        {
            get => GetLoadTestSmsCampaign(false)?.Pattern_src;
            set
            {
                GetLoadTestSmsCampaign(true).Pattern_src = value;
                RaisePropertyChanged(() => SourceAddress);
            }
        }
        public string DestinationAddress
        {
            get => GetLoadTestSmsCampaign(false)?.Pattern_dst;
            set
            {
                GetLoadTestSmsCampaign(true).Pattern_dst = value;
                RaisePropertyChanged(() => DestinationAddress);
            }
        }
        public string MessageText
        {
            get => GetLoadTestSmsCampaign(false)?.MessageText;
            set
            {
                GetLoadTestSmsCampaign(true).MessageText = value;
                RaisePropertyChanged(() => MessageText);
            }
        }
        public long? TotalSmsCountToSend
        {
            get => GetLoadTestSmsCampaign(false)?.MaxTotalSmsCountToAttempt;
            set
            {
                GetLoadTestSmsCampaign(true).MaxTotalSmsCountToAttempt = value;
                RaisePropertyChanged(() => TotalSmsCountToSend);
            }
        }
        public double? TargetMessagesPerSecond
        {
            get => GetLoadTestSmsCampaign(false)?.MaxMps;
            set
            {
                // Clearing the field stores 1 message per second rather than null.
                GetLoadTestSmsCampaign(true).MaxMps = value ?? 1;
                RaisePropertyChanged(() => TargetMessagesPerSecond);
            }
        }


        /// <summary>
        /// Resolved again through the MainViewModel singleton on every access, so each lookup sees
        /// the module's current entry lists.
        /// </summary>
        SmppModule SmppModule => MainViewModel.Instance.CallxmlEngine.SSK.SmppModule;
        /// <summary>
        /// The lookup runs under the module's reader lock. AcquireReaderLock waits up to 10000 ms
        /// and throws if the lock cannot be taken in that time. When creation is allowed, the lock
        /// is released, the module's NewMc template gets the fixed id and its add command runs. The
        /// list is then read again with First, which throws if no entry with this id and tenant
        /// appeared.
        /// </summary>
        internal Mc GetLoadTestMc(bool createIfNotFound)
        {
            Mc mc;
            var SmppMcsLock = SmppModule.Mcs.McsLock;
            SmppMcsLock.AcquireReaderLock(10000);
            try { mc = SmppModule.Mcs.McsForAllTenants.FirstOrDefault(x => x.McId == LoadTestMcId && x.TenantId == TenantId); }
            finally { SmppMcsLock.ReleaseReaderLock(); }
            if (mc == null && createIfNotFound)
            {
                SmppModule.Mcs.NewMc.McId = LoadTestMcId;
                SmppModule.Mcs.AddNewMc.Execute(null);
                SmppMcsLock.AcquireReaderLock(10000);
                try { mc = SmppModule.Mcs.McsForAllTenants.First(x => x.McId == LoadTestMcId && x.TenantId == TenantId); }
                finally { SmppMcsLock.ReleaseReaderLock(); }
                // A newly created entry is switched off, so setting a field never starts a
                // connection; only StartTest enables it.
                mc.Enabled = false;
            }
            return mc;
        }
        /// <summary>
        /// Both lookups match on this tenant as well as on the id, so an entry with the same id
        /// under another tenant is not picked up.
        /// </summary>
        string TenantId => "";
        internal SmsCampaign GetLoadTestSmsCampaign(bool createIfNotFound)
        {
            SmsCampaign smsCampaign;
            var SmppSmsCampaignsLock = SmppModule.SmsCampaigns.SmsCampaignsLock;
            SmppSmsCampaignsLock.AcquireReaderLock(10000);
            try { smsCampaign = SmppModule.SmsCampaigns.SmsCampaignsList.FirstOrDefault(x => x.SmsCampaignId == LoadTestSmsCampaignId && x.TenantId == TenantId); }
            finally { SmppSmsCampaignsLock.ReleaseReaderLock(); }
            if (smsCampaign == null && createIfNotFound)
            {
                SmppModule.SmsCampaigns.NewSmsCampaign.SmsCampaignId = LoadTestSmsCampaignId;
                // Links the new campaign to the load test connection entry by its id.
                SmppModule.SmsCampaigns.NewSmsCampaign.McId = LoadTestMcId;
                SmppModule.SmsCampaigns.AddNewSmsCampaign.Execute(null);
                SmppSmsCampaignsLock.AcquireReaderLock(10000);
                try { smsCampaign = SmppModule.SmsCampaigns.SmsCampaignsList.First(x => x.SmsCampaignId == LoadTestSmsCampaignId && x.TenantId == TenantId); }
                finally { SmppSmsCampaignsLock.ReleaseReaderLock(); }
            }
            return smsCampaign;
        }

        /// <summary>
        /// A new command object is built each time the property is read.
        /// </summary>
        public ICommand StartTest => new DelegateCommand(() =>
        {
            StaticObjects.SendDemoEvent("trace", $"starting load test TargetMessagesPerSecond={TargetMessagesPerSecond} TotalSmsCountToSend={TotalSmsCountToSend}" );
            if (string.IsNullOrWhiteSpace(McHostName))
            {
                MessageBox.Show("Please enter Host");
                return;
            }
            if (string.IsNullOrWhiteSpace(SystemId))
            {
                MessageBox.Show("Please enter SystemID");
                return;
            }
            if (string.IsNullOrWhiteSpace(Password))
            {
                MessageBox.Show("Please enter Password");
                return;
            }
            // A null target makes this comparison false, so a cleared rate passes unchanged; 8 is
            // capped to 5 and the user is told why.
            if (TargetMessagesPerSecond > MaxLicensedTargetMessagesPerSecond)
            {
                TargetMessagesPerSecond = MaxLicensedTargetMessagesPerSecond;
                MessageBox.Show("Number of target messages per second is limited by license");
            }
            // The connection is enabled first and the campaign last, with the attempted-count
            // reset done while the campaign is still off. Each call may create its entry, and
            // later calls then find it.
            GetLoadTestMc(true).Enabled = true;
            GetLoadTestSmsCampaign(true).ResetTotalAttemptedSmsCount.Execute(null);
            GetLoadTestSmsCampaign(true).Enabled = true;
            // TestIsStarted is computed from the campaign, so its change must be announced by hand
            // after Enabled is set.
            RaisePropertyChanged(() => TestIsStarted);
        });

        /// <summary>
        /// Reports false when no campaign exists, rather than creating one.
        /// </summary>
        public bool TestIsStarted => GetLoadTestSmsCampaign(false)?.Enabled ?? false;
        public ICommand StopTest => new DelegateCommand(() =>
        {
            // The campaign is stopped before its connection, the reverse of the start order.
            GetLoadTestSmsCampaign(true).Enabled = false;
            GetLoadTestMc(true).Enabled = false;
            RaisePropertyChanged(() => TestIsStarted);
        });

        /// <summary>
        /// State and Connections are read straight from the module and raise no notifications of
        /// their own, so callers invoke this to refresh them in the view.
        /// </summary>
        public void DisplayRuntimeStatusFields()
        {
            RaisePropertyChanged(() => State);
            RaisePropertyChanged(() => Connections);
        }

        public string State => GetLoadTestSmsCampaign(false)?.State;
        public List<SmppConnectionS3> Connections => GetLoadTestMc(false)?.ConnectionsForWebUI;


        /// <summary>
        /// Defaults are written only for entries that are missing. The first setter call,
        /// McHostName or SourceAddress, creates the entry, and the remaining setters find it. Any
        /// exception is logged instead of thrown.
        /// </summary>
        public void OnInitialized()
        {
            try
            {
                if (GetLoadTestMc(false) == null)
                {
                    McHostName = "mysmppserver.com";
                    McPort = 2755;
                    SystemId = "test";
                    Password = "test";
                    NumberOfBinds = 1;
                    MaxPendingSubmitsCount = 20;
                }
                if (GetLoadTestSmsCampaign(false) == null)
                {
                    SourceAddress = "Test Facebook";
                    DestinationAddress = "+123456789";
                    MessageText = "Your test code is 123456789";
                    TotalSmsCountToSend = 1_000;
                    TargetMessagesPerSecond = 3;
                }
            }
            catch (Exception err)
            {
                Logs.OnException(err);
            }
        }


        /// <summary>
        /// Sends a trace event with the campaign state and the module's CDR count.
        /// </summary>
        public void SendDemoReportOnTimer()
        {
            StaticObjects.SendDemoEvent("trace", $"load test state={State} CdrCount={SmppModule.Cdr.CdrCountForDemoReport}");
        }
        
    }
}
