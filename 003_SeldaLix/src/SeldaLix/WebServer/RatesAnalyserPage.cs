/*
 * Renders the rates analyser. It has a drop-down of imported CDR sets, a table of price lists to
 * analyse, and start, cancel and refresh buttons. An HTML status field shows the analysis
 * progress. All bindings point to WebUserCommonFields/RatesAnalyser.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class RatesAnalyserPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = $"Rates Analyser";
            // {0} is the title. The other interpolated parts contain no values, so the whole text
            // is fixed markup.
            s.AppendFormat("<h2>{0}</h2>" +
                $"<div>Imported CDR files set: <s3DropDown value='MainViewModel/WebUserCommonFields/RatesAnalyser/ImportedCdrSetId'" +
              $" values='MainViewModel/ImportedCdrSets/ImportedCdrSetIds' /></div>" +
                $"<s3Table data='MainViewModel/WebUserCommonFields/RatesAnalyser/PricelistsForAnalysis' />"

            + $"<hr/>"

            + $"<s3Button command='MainViewModel/WebUserCommonFields/RatesAnalyser/Start' text='start' refreshPage='true' /> | <s3Button command='MainViewModel/WebUserCommonFields/RatesAnalyser/Cancel' text='cancel' refreshPage='true' /> | <s3RefreshButton /><br/>" +
            $"<s3Html value='MainViewModel/WebUserCommonFields/RatesAnalyser/StatusHtml' />" +
            $"", pageTitle);

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }

	}
}
