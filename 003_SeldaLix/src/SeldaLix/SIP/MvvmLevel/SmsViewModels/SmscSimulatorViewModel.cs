/*
 * Configures and toggles an SMPP server-side account with id SmscSimulatorEsme in the shared SMPP
 * module, which lets external clients bind to this host. Getters look the account up without
 * creating it and return null when it is absent, while setters create it on first write. The port
 * is stored as an application setting, and changing it restarts the SMPP servers. The bind count
 * is capped at 1.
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
    public class SmscSimulatorViewModel : BaseNotify
    {
        public const string SmscSimulatorEsmeId = "SmscSimulatorEsme";

        /// <summary>
        /// Shows the local address from the main view model, which external clients connect to.
        /// </summary>
        public string Server => MainViewModel.Instance.LocalIpAddress;
        public string SmppPort
        {
            get
            {
                return MainViewModel.Instance.SmppServers.LocalSmppPortsStr;
            }
            set
            {
                int smppPortInt;
                // Only 2 through 65535 are saved. For example, "2775" is stored and triggers a
                // server restart, while "abc" or "0" changes nothing. The change notification is
                // raised in every case, so the view shows the stored port again.
                if (int.TryParse(value, out smppPortInt) && smppPortInt > 1 && smppPortInt < 65536)
                {
                    StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.LocalSmppPorts, smppPortInt.ToString());
                    MainViewModel.Instance.SmppServers.Restart();
                }
                RaisePropertyChanged(() => SmppPort);
            }
        }
        public int? SmppPortTls { get; set; }
        public string SystemId
        {
            get => GetSmscSimulatorEsme(false)?.SystemId;
            set
            {
                GetSmscSimulatorEsme(true).SystemId = value;
                RaisePropertyChanged(() => SystemId);
            }
        }
        public string Password
        {
            get => GetSmscSimulatorEsme(false)?.Password;
            set
            {
                GetSmscSimulatorEsme(true).Password = value;
                RaisePropertyChanged(() => Password);
            }
        }
        public int? MaxBinds
        {
            get => GetSmscSimulatorEsme(false)?.MaxConnections;
            set
            {
                // A request for 3 binds becomes 1 with a message, and null is stored as 0 binds.
                if (value > 1)
                {
                    MessageBox.Show("Number of binds is limited by license");
                    value = 1;
                }
                GetSmscSimulatorEsme(true).MaxConnections = value.GetValueOrDefault();
                RaisePropertyChanged(() => MaxBinds);
            }
        }

        public ICommand Start => new DelegateCommand(() =>
        {
            StaticObjects.SendDemoEvent("trace", "starting SMSC simulator");
            GetSmscSimulatorEsme(true).Enabled = true;
            RaisePropertyChanged(() => IsStarted);
        });
        public ICommand Stop => new DelegateCommand(() =>
        {
            GetSmscSimulatorEsme(true).Enabled = false;
            RaisePropertyChanged(() => IsStarted);
        });
        public bool IsStarted => GetSmscSimulatorEsme(false)?.Enabled ?? false;

        string TenantId => "";

        /// <summary>
        /// The account is read under the module's reader lock with a 10000 ms timeout. When
        /// creation is allowed, the NewEsme template gets the fixed id and an empty remote address
        /// list before the add command runs. First then throws if no matching account appeared.
        /// </summary>
        internal Esme GetSmscSimulatorEsme(bool createIfNotFound)
        {
            Esme esme;
            var SmppEsmesLock = SmppModule.Esmes.EsmesLock;
            SmppEsmesLock.AcquireReaderLock(10000);
            try { esme = SmppModule.Esmes.EsmesForAllTenants.FirstOrDefault(x => x.EsmeId == SmscSimulatorEsmeId && x.TenantId == TenantId); }
            finally { SmppEsmesLock.ReleaseReaderLock(); }
            if (esme == null && createIfNotFound)
            {
                SmppModule.Esmes.NewEsme.EsmeId = SmscSimulatorEsmeId;
                SmppModule.Esmes.NewEsme.RemoteIpsStr = "";
                SmppModule.Esmes.AddNewEsme.Execute(null);
                SmppEsmesLock.AcquireReaderLock(10000);
                try { esme = SmppModule.Esmes.EsmesForAllTenants.First(x => x.EsmeId == SmscSimulatorEsmeId && x.TenantId == TenantId); }
                finally { SmppEsmesLock.ReleaseReaderLock(); }
            }
            return esme;
        }
        SmppModule SmppModule => MainViewModel.Instance.CallxmlEngine.SSK.SmppModule;


        /// <summary>
        /// Defaults are written only when the account is missing; the SystemId setter creates it
        /// and the later setters reuse it. Exceptions are logged, not thrown.
        /// </summary>
        public void OnInitialized()
        {
            try
            {
                if (GetSmscSimulatorEsme(false) == null)
                {
                    SystemId = "test";
                    Password = "seldalix";
                    MaxBinds = 1;
                }
            }
            catch (Exception err)
            {
                Logs.OnException(err);
            }
        }

        public List<EsmeConnection> Connections => GetSmscSimulatorEsme(false)?.Connections;
        /// <summary>
        /// Connections is computed from the account and raises no notification itself, so callers
        /// use this to refresh it.
        /// </summary>
        public void DisplayRuntimeStatusFields()
        {
            RaisePropertyChanged(() => Connections);
        }

        public void SendDemoReportOnTimer()
        {
            StaticObjects.SendDemoEvent("trace", $"SMSC simulator isStarted={IsStarted} CdrCount={SmppModule.Cdr.CdrCountForDemoReport}");
        }
    }
}
