/*
 * Renders the detail page for one SIM card, identified by the iccid query value of the current
 * request. A SIM that exists but belongs to a tenant other than the requester's stops the request
 * with an exception. The main tables are binding placeholders keyed by the ICCID, covering
 * identity, per-SIM limits and statistics, with request buttons for MSISDN and balance. When the
 * SIM's operator restricts CLD dialing per SIM, the CLDs recently dialed through it are listed
 * from the tenant's in-memory tables.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    static class SimDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            // The URI is read from WebThreadContext.CurrentRequest, not passed in by the caller.
            var uri = WebThreadContext.CurrentRequest.Uri;
            var nv = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var iccid = nv["iccid"];

            StringBuilder sb = new StringBuilder();

            // if not admin, check if the SIM card is owned by current tenant
            var sim = MainViewModel.Instance.Sims.Sims.FirstOrDefault(x => x.ICCID == iccid);
            var currentTenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            // An unknown ICCID passes this check: sim stays null, the placeholder tables are still
            // emitted for that ICCID, and the dialed-numbers section is skipped.
            if (sim != null && sim.TenantId != currentTenantId)
            {
                // the specified SIM does not belong to current tenant
                throw new UnauthorizedAccessException();
            }

            sb.Append("<a href='/Sims.html'>go back to all SIMs</a><br/>");

            string heading = string.Format("Details of SIM {0}", System.Net.WebUtility.HtmlEncode(iccid));
            sb.AppendFormat("<h1>{0}</h1>", heading);
            // Every {0} is the escaped ICCID. The format string must contain no other unescaped
            // braces, or string.Format throws FormatException.
            sb.AppendFormat("<table>" +
                "<tr><td>ICCID</td><td><s3text value='MainViewModel/Sims/Sims/{0}/ICCID' /></td><td><i>is also used as tech. prefix when making direct calls to the SIM card to activate it</i></td></tr>" +
                "<tr><td>Operator</td><td><s3text value='MainViewModel/Sims/Sims/{0}/OperatorId' /></td></tr>" +
                "<tr><td>IMSI</td><td><s3text value='MainViewModel/Sims/Sims/{0}/IMSI' /></td></tr>" +
                "<tr><td>MSISDN</td><td><s3text value='MainViewModel/Sims/Sims/{0}/MSISDN' /> <s3Button command='MainViewModel/Sims/Sims/{0}/RequestMsisdn' text='request' refreshPage='true' /></td></tr>" +
                "<tr><td>Balance</td><td><s3Html value='MainViewModel/Sims/Sims/{0}/BalanceHtml' /> <s3Button command='MainViewModel/Sims/Sims/{0}/RequestBalance' text='request' refreshPage='true' /></td></tr>" +
                "</table>" +
                "<h3>Limits specific for this SIM</h3>" +
                "<table>" +
                "<tr><td>Enabled until</td><td><s3EditDateTime value='MainViewModel/Sims/Sims/{0}/EnabledUntil' /></td></tr>" +
                "<tr><td>Min time between calls</td><td><s3EditText value='MainViewModel/Sims/Sims/{0}/MinTimeBetweenCallsS' /> seconds</td></tr>" +
                "<tr><td>Max calls per day</td><td><s3EditText value='MainViewModel/Sims/Sims/{0}/MaxCallsPerDayPerSim' /></td></tr>" +
                "<tr><td>Max connected time per SIM</td><td><s3EditText value='MainViewModel/Sims/Sims/{0}/MaxConnectedMinutesPerSim' /> minutes</td><td>overrides SIM operator's limit</td></tr>" +
                "</table>" +
            "<h3>Statistics</h3>" +
            "<table>" +
            "<tr><td>Total connected duration</td><td><s3Text value='MainViewModel/Sims/Sims/{0}/TotalConnectedDuration' /></td></tr>" +
            "<tr><td>Number of calls today</td><td><s3Text value='MainViewModel/Sims/Sims/{0}/ActualNumberOfCallsToday' /></td></tr>" +
            "</table>",
            System.Security.SecurityElement.Escape(iccid));


            if (sim != null)
            {
                // The list is shown only when DontAllowDialingSameCldVia2Sims is set or
                // MaxCldsPerWeekPerSim is not null. Both are edited under HbsParameters on the SIM
                // operator details page.
                if (sim.Operator.HbsParameters.DontAllowDialingSameCldVia2Sims || sim.Operator.HbsParameters.MaxCldsPerWeekPerSim != null)
                {
                    var tenant = WebThreadContext.CurrentTenant;
                    if (tenant != null && tenant.RamTables != null)
                    {
                        sb.Append("<h3>Dialed numbers</h3><table class='asvTable'><tr><th>Time</th><th>CLD</th></tr>");
                        // A row built from the ICCID supplies the Column2 key. Table1_Query is
                        // called with null and that key, and each returned row's Column1 is shown
                        // as the CLD.
                        var row = new Softswitch.RamTableRow1(iccid);
                        var sim1_sim2 = row.Column2;
                        var table1rows = tenant.RamTables.Table1_Query(null, sim1_sim2);
                        var timeNow = tenant.RamTables.TimeNow;
                        foreach (var r in table1rows)
                        {
                            // Age is a minus sign followed by StrFromTimeSpan(TimeNow -
                            // TimeInserted), using the tables' own TimeNow. A row inserted 90
                            // seconds earlier shows '-' plus the formatted 00:01:30.
                            sb.AppendFormat("<tr><td>-{0}</td><td>{1}</td></tr>", TimeSpanConvertor.StrFromTimeSpan(timeNow - r.TimeInserted, true, true), r.Column1);
                        }
                        sb.Append("</table>");
                    }
                }
            }

            var page = sb.ToString();

            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);
            webServerCore.WriteContentPage(writer, page, heading);
        }
    }
}
