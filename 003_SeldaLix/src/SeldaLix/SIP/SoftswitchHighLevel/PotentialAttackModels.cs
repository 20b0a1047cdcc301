using System;
using System.Web;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.SIP.SoftswitchHighLevel
{
    /// <summary>
    /// A row of the firewall's web attack table: an address that sent requests with a bad password.
    /// Times are the firewall's stopwatch time (Firewall.Now).
    /// </summary>
    public class PotentialWebAttackModel : IDataElementForHtmlTable
    {
        readonly Firewall _firewall;
        public string RemoteIp { get; set; }
        public int NumberOfBadPasswordRequests { get; set; }
        public TimeSpan LastRequestTime { get; set; }

        public PotentialWebAttackModel(Firewall firewall)
        {
            _firewall = firewall;
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _firewall.Remove(this);
        });

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Remote IP</th><th>Bad password requests</th><th>Last request</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td>{1}</td><td>{2} ago</td><td><s3Button text='unblock' command='Remove' refreshTable='true' /></td></tr>",
            HttpUtility.HtmlEncode(RemoteIp), NumberOfBadPasswordRequests, TimeSpanConvertor.StrFromTimeSpan(_firewall.Now - LastRequestTime, true, true));
        string IDataElementForHtmlTable.Id => RemoteIp;
    }

    /// <summary>
    /// A row of the firewall's SIP attack table: counts of 401/403 responses and erroneous requests per remote host.
    /// </summary>
    public class PotentialSipAttackModel : IDataElementForHtmlTable
    {
        readonly Firewall _firewall;
        public string RemoteHost { get; set; }
        public object _firstRequestPacketData;
        public int _401InviteRegisterResponsesCount;
        public int _403InviteRegisterResponsesCount;
        public int ErroneousRequestsCount { get; set; }
        public TimeSpan? Latest401InviteRegisterResponseTime { get; set; }
        public TimeSpan? Latest403InviteRegisterResponseTime { get; set; }
        public TimeSpan? LatestErroneousRequestTime { get; set; }
        public TimeSpan LatestActivityTime { get; set; }

        public PotentialSipAttackModel(Firewall firewall)
        {
            _firewall = firewall;
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _firewall.Remove(this);
        });

        string Ago(TimeSpan? t) => t == null ? "" : TimeSpanConvertor.StrFromTimeSpan(_firewall.Now - t.Value, true, true) + " ago";

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Remote host</th><th>401 responses</th><th>403 responses</th><th>Erroneous requests</th><th>Latest activity</th><th>First request</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td><pre>{5}</pre></td><td><s3Button text='unblock' command='Remove' refreshTable='true' /></td></tr>",
            HttpUtility.HtmlEncode(RemoteHost), _401InviteRegisterResponsesCount, _403InviteRegisterResponsesCount, ErroneousRequestsCount, Ago(LatestActivityTime),
            HttpUtility.HtmlEncode(_firstRequestPacketData as string ?? ""));
        string IDataElementForHtmlTable.Id => RemoteHost;
    }
}
