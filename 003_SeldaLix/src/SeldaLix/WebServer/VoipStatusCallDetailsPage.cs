/*
 * Renders a frameless page with the SIP message trace and CDR field values of one call, identified
 * by the sipCallId and direction query parameters. The call is looked up in three places in turn,
 * stopping at the first hit: in-memory calls, then CdrViewModel.QuerySingleCall, then the calls
 * shown in the web UI grid. Both sections sit in collapsible divs driven by the embedded script.
 * If no source has the call, a not-found message is shown instead.
 */
using SeldaLix.SIP;
using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    class VoipStatusCallDetailsPage
    {
        /// <summary>
        /// initializeCollapsibleDiv2 turns the '&lt;id&gt;_showhide' anchor into a toggle, and the
        /// div starts expanded only when the URL has a hash. toggleDivVisibility clears the div's
        /// id before setting window.location.hash and restores it afterwards, so the hash changes
        /// without the browser jumping.
        /// </summary>
        const string collapsibleJsScript = @"function toggleDivVisibility(divElementId, showText, hideText) {
    var showHideElementId = divElementId + '_showhide';
    var showHideElement = document.getElementById(showHideElementId);
    var divElement = document.getElementById(divElementId);
    if (divElement.style.display == 'none') {
        divElement.style.display = 'block';
        showHideElement.innerHTML = hideText;
        divElement.setAttribute('id', ''); // remove div ID to prevent scrolling
        window.location.hash = divElementId;
        divElement.setAttribute('id', divElementId);
    } else {
        divElement.style.display = 'none';
        showHideElement.innerHTML = showText;
    }
}

function initializeCollapsibleDiv2(divElementId, showText, hideText) {
        var showHideElementId = divElementId + '_showhide';
        var showHideElement = document.getElementById(showHideElementId);
        showHideElement.href = 'javascript:;';
        document.getElementById(showHideElementId).onclick = function(e) {
               toggleDivVisibility(divElementId, showText, hideText);        };
if (window.location.hash) {
            document.getElementById(divElementId).style.display = 'block';
            showHideElement.innerHTML = hideText;
        } else {
            document.getElementById(divElementId).style.display = 'none';
            showHideElement.innerHTML = showText;
        }
}
function initializeCollapsibleDiv(divElementId) {
    initializeCollapsibleDiv2(divElementId, 'show', 'hide');
}";

        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            string sipCallId = HttpUtility.ParseQueryString(requestUri.Query)["sipCallId"];
            string direction = HttpUtility.ParseQueryString(requestUri.Query)["direction"];

            StringBuilder sb = new StringBuilder();

            // The script comes first because the inline initializeCollapsibleDiv calls after each
            // section run during parsing and need these functions already defined.
            sb.AppendFormat("<script type='text/javascript'>{0}</script>", collapsibleJsScript);

            string title = string.Format("Details for SIP Call-ID {0}", sipCallId);
            sb.AppendFormat("<h1>{0}</h1>", HttpUtility.HtmlEncode(title));
            CallViewModel cdrCall = null;
            // first, try to query the memory
            try
            {
                // Null entries are dropped before CallId and Direction are compared. Any exception
                // here is only logged, and the lookup falls through to the database.
                cdrCall = MainViewModel.Instance.Cdr.MemoryCalls.Where(x => x != null).Where(x => x.CallId == sipCallId && x.Direction == direction).FirstOrDefault();

            }
            catch (Exception ex)
            {
                Logs.WriteToLog(LogModule.web, null, LogLevel.Warning, "can't get details for sip call {0} from memory 1: {1}", sipCallId, ex.Message);
            }

            // if not found in memory, make a DB query   
            if (cdrCall == null)
            {
                // This call has no try/catch, so an exception from QuerySingleCall leaves
                // ProcessPage.
                cdrCall = CdrViewModel.QuerySingleCall(sipCallId, direction);
            }

            // or maybe even this will not find something in the dataGrid
            if (cdrCall == null)
            {
                try
                {
                    cdrCall = MainViewModel.Instance.Cdr.DisplayedCallsForWebUI.Where(x => x.CallId == sipCallId && x.Direction == direction).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    Logs.WriteToLog(LogModule.web, null, LogLevel.Warning, "can't get details for sip call {0} from memory 2: {1}", sipCallId, ex.Message);
                }
            }

            if (cdrCall == null)
            {
                sb.Append("Call information is not found in CDR");
            }
            else
            {
                sb.AppendFormat(@"<h3>SIP trace <a id='sip_trace_showhide'></a></h3>");
                sb.Append("<div id='sip_trace'>");
                sb.Append(cdrCall.SipMessages.AsHtml);
                // The initializer follows the closing div, so the div and its anchor both exist
                // when the script runs. With no URL hash, the section starts collapsed.
                sb.Append(@"</div><script type='text/javascript'> initializeCollapsibleDiv('sip_trace');</script>");

                sb.AppendFormat(@"<h3>CDR fields <a id='cdr_fields_showhide'></a></h3>");
                sb.Append("<div id='cdr_fields'>");
                sb.Append("<table class='asvTable' >");

                sb.Append("<tr><th>Field Name</th><th>Field Value</th><th>Description</th></tr>");

                // Each column's UserFriendlyName is both the displayed field name and the key
                // passed to GetPropertyValueByColumnName.
                var visibleColumns = MainViewModel.Instance.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns;
                // Two passes over the same columns list the filled fields first and the empty ones
                // after, with each group kept in column order. Example: columns A ('5'), B
                // (empty), C ('x') give rows A, C, B.
                foreach (var col in visibleColumns)
                {
                    var val = cdrCall.GetPropertyValueByColumnName(col.UserFriendlyName, true, true);
                    if (!String.IsNullOrEmpty(val))
                    {
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td><i>{2}</i></td></tr>", col.UserFriendlyName, val, col.DescriptionWithoutHtmlHelp);
                    }
                }

                // Values are not cached between passes, so GetPropertyValueByColumnName runs twice
                // for every column.
                foreach (var col in visibleColumns)
                {
                    var val = cdrCall.GetPropertyValueByColumnName(col.UserFriendlyName, true, true);
                    if (String.IsNullOrEmpty(val))
                    {
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td><i>{2}</i></td></tr>", col.UserFriendlyName, val, col.DescriptionWithoutHtmlHelp);
                    }
                }

                sb.Append("</table>");
                sb.Append(@"</div><script type='text/javascript'> initializeCollapsibleDiv('cdr_fields');</script>");
            }

            // This page has no s3 elements, so it skips RenderHtmlPlaceholders. It is the only
            // page here written with WriteContentPageFrameless.
            webServerCore.WriteContentPageFrameless(writer, sb.ToString(), title);
        }
    }
}
