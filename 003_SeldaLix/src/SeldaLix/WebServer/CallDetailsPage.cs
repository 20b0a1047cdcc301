/*
 * Renders the detail page for one SIP call, chosen by the sipCallId and direction query values.
 * The call is searched in three sources in turn, stopping at the first hit: the in-memory call
 * list, the CDR database query, then the calls shown in the web UI. A found call yields several
 * parts: an abort button while its SIP call is live, the routing and billing log when a tenant is
 * set, collapsible SIP trace and CDR field sections driven by the embedded script, and download
 * links for recordings present on disk. The body as a whole is not passed through
 * RenderHtmlPlaceholders; only the button fragment is.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.IO;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;

namespace SeldaLix.WebServer
{
    class CallDetailsPage
    {
        /// <summary>
        /// Client script for the collapsible sections; each one needs a div and a link whose id is
        /// the div id plus '_showhide'. Expanding writes the div id into the URL hash. On load, any
        /// non-empty hash opens a section, whichever id it names, so after expanding 'sip_trace'
        /// and reloading, '#sip_trace' opens 'cdr_fields' too. The script is emitted first because
        /// the inline initializer calls further down run as the page parses.
        /// </summary>
        private const string collapsibleJsScript = @"function toggleDivVisibility(divElementId, showText, hideText) {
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
            #region parameters
            // A missing key yields null. Each lookup below must match both values, so a call
            // stored under the other direction is reported as not found.
            string sipCallId = System.Web.HttpUtility.ParseQueryString(requestUri.Query)["sipCallId"];
            string direction = System.Web.HttpUtility.ParseQueryString(requestUri.Query)["direction"];

            #endregion


            #region main web page
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<script type='text/javascript'>{0}</script>", collapsibleJsScript);

            var heading = string.Format("Details for SIP Call-ID {0}", System.Net.WebUtility.HtmlEncode(sipCallId));
            sb.AppendFormat("<h1>{0}</h1>", heading);

            #region get the call info (from memory or CDR file or RAM tenant containers...)
            CallViewModel callViewModel = null;
            // Holds the message of the latest failed lookup and is shown only if no source finds
            // the call. It stays empty when the sources simply return no match.
            string exceptionMessage = "";
            try
            {
                // First source: calls held in memory by the CDR view model, matched on both
                // Call-ID and direction. An exception is logged as a warning and the search
                // continues.
                callViewModel = MainViewModel.Instance.Cdr.MemoryCalls.FirstOrDefault(x => x.CallId == sipCallId && x.Direction == direction);
            }
            catch (Exception ex)
            {
                Logs.WriteToLog(LogModule.web, null, LogLevel.Warning, "can't get details for sip call {0} from memory 1: {1}", sipCallId, ex.Message);
                exceptionMessage = ex.Message;
            }
            // Second source, tried only when memory had no match. A failure here overwrites the
            // earlier message, so the user sees the latest error.
            if (callViewModel == null)
            {
                try
                {
                    callViewModel = CdrViewModel.QuerySingleCall(sipCallId, direction);
                }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                    Logs.WriteToLog(LogModule.web, null, LogLevel.Warning, "can't get details for sip call {0} from CDR database: {1}", sipCallId, ex.Message);
                    // ignore non-important exceptions
                }
            }
            if (callViewModel == null)
            {
                try
                {
                    // Last source. The null-conditional operator leaves callViewModel null,
                    // without throwing, when the web UI list is not set.
                    callViewModel = MainViewModel.Instance.Cdr.DisplayedCallsForWebUI?.FirstOrDefault(x => x.CallId == sipCallId && x.Direction == direction);
                }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                    Logs.WriteToLog(LogModule.web, null, LogLevel.Warning, "can't get details for sip call {0} from memory 2: {1}", sipCallId, ex.Message);
                }
            }
            #endregion
            if (callViewModel == null)
            {
                // Example: the memory lookup throws and the other two return null, so this text is
                // followed by the encoded memory error.
                sb.Append("Call information is not found in CDR. " + System.Net.WebUtility.HtmlEncode(exceptionMessage));
            }
            else
            {
                #region render web page about the call
                var sipCall = callViewModel.SipCall;
                // The abort button is offered only for a SIP call that exists and is not disposed.
                // Its command path is keyed by the call's own SipCallId, URL-encoded. The fragment
                // is rendered right away because the final page is not passed through
                // RenderHtmlPlaceholders.
                if (sipCall != null && !sipCall.IsDisposed)
                {
                    var buttons = string.Format(@"<s3Button text='Abort the call' command='MainViewModel/DisplayedCurrentCallsForWebUI/{0}/Disconnect' refreshPage='true' /><br/>", System.Web.HttpUtility.UrlEncode(sipCall.SipCallId));
                    sb.Append(ClientSideBindingProcedures.RenderHtmlPlaceholders(buttons));
                }

                // display routing and billing log messages
                // filtering log records by wht records are suitable for current tenant is too complex, so end-user gets all records from all tenants...
                // therefore he will be unable to see routing/billing log
                // so, if current tenant is set for this browser's context, let's display this type of log
                var tenant = WebThreadContext.CurrentTenant;
                if (tenant != null)
                {
                    sb.AppendFormat("<h3>Routing and billing log</h3>");
                    sb.Append("<div id='r_b_log'>");
                    sb.Append(callViewModel.RoutingBillingLogMessagesHtml);
                    sb.Append("</div>");
                }

                // display full SIP trace
                sb.AppendFormat("<h3>SIP trace <a id='sip_trace_showhide'></a></h3>");
                // The div id 'sip_trace' and the heading link id 'sip_trace_showhide' must agree
                // with the argument given to initializeCollapsibleDiv. That call comes after both
                // elements so they exist when it runs.
                sb.Append("<div id='sip_trace'>");
                sb.Append(callViewModel.SipMessages.AsHtml);
                sb.Append("</div><script type='text/javascript'> initializeCollapsibleDiv('sip_trace');</script>");

                // CDR data
                sb.AppendFormat("<h3>CDR fields <a id='cdr_fields_showhide'></a></h3>");
                sb.Append("<div id='cdr_fields'>");
                sb.Append("<table class='asvTable' >");
                sb.Append("<tr><th>Field Name</th><th>Field Value</th><th>Description</th></tr>");

                // show boolean expression symbols first, like filter for enabled bits, then all other symbols
                var sortedColumnVisibilities = MainViewModel.Instance.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns;
                // The same column list is walked twice. This pass emits columns with a non-empty,
                // HTML-encoded value, and the next pass emits the empty ones, so filled fields
                // come first and each group keeps list order. Example: columns A (empty), B ('5')
                // and C ('x') give rows B, C, A.
                foreach (var c in sortedColumnVisibilities)
                {
                    var cellText = callViewModel.GetPropertyValueByColumnName(c.UserFriendlyName);
                    if (!string.IsNullOrEmpty(cellText))
                    {
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td><i>{2}</i></td></tr>", c.UserFriendlyName, System.Net.WebUtility.HtmlEncode(cellText), c.DescriptionWithoutHtmlHelp);
                    }
                }

                foreach (var c in sortedColumnVisibilities)
                {
                    var cellText = callViewModel.GetPropertyValueByColumnName(c.UserFriendlyName);
                    if (string.IsNullOrEmpty(cellText))
                    {
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td><i>{2}</i></td></tr>", c.UserFriendlyName, cellText, c.DescriptionWithoutHtmlHelp);
                    }
                }

                sb.Append("</table>");
                sb.Append("</div><script type='text/javascript'> initializeCollapsibleDiv('cdr_fields');</script>");

                // audio recordings
                sb.Append("<h3>Audio recordings</h3>");
                // Builds the text shown in place of any missing recording link, once for all three
                // recordings. In the softswitch product, with no originator or supplier set for
                // the request, links to this call's originator and terminator settings are added,
                // and admins also get a global settings link. Example: an admin with no originator
                // or supplier context sees both additions, while an originator user sees only
                // 'file is not found'.
                var postfixIfDebugMediaNotEnabled = @"file is not found";
                if (ProductInfo.ProductIsSeldalixSoftswitch)
                {
                    if (WebThreadContext.CurrentOriginator == null && WebThreadContext.CurrentSupplier == null)
                    {
                        postfixIfDebugMediaNotEnabled += string.Format(@". you can enable recording in <a href='/OriginatorDetails.html?originatorId={0}'>originator settings</a> or <a href='/TerminatorDetails.html?terminatorId={1}'>terminator settings</a>", System.Web.HttpUtility.UrlEncode(callViewModel.OriginatorId), System.Web.HttpUtility.UrlEncode(callViewModel.TerminatorId));
                    }
                    if (WebThreadContext.CurrentUserIsAdmin)
                    {
                        postfixIfDebugMediaNotEnabled += @" or in <a href='/Settings.html'>global settings</a> ('DebugMedia')";
                    }
                }
                sb.Append("RX recording: ");
                // A link is offered only when a file name is recorded and the file exists while
                // the page is built. The full path goes URL-encoded into the DownloadRecordedFile
                // query.
                if (!string.IsNullOrEmpty(callViewModel.RxDebugRecorderFileName) && File.Exists(callViewModel.RxDebugRecorderFileName))
                {
                    sb.AppendFormat(@"<a href='/DownloadRecordedFile?fileName={0}' target='_blank'>download</a><br/>", System.Web.HttpUtility.UrlEncode(callViewModel.RxDebugRecorderFileName));
                }
                else
                {
                    sb.Append(postfixIfDebugMediaNotEnabled);
                }

                sb.Append("<br/>");
                sb.Append("TX recording: ");
                if (!string.IsNullOrEmpty(callViewModel.TxDebugRecorderFileName) && File.Exists(callViewModel.TxDebugRecorderFileName))
                {
                    sb.AppendFormat(@"<a href='/DownloadRecordedFile?fileName={0}' target='_blank'>download</a>", System.Web.HttpUtility.UrlEncode(callViewModel.TxDebugRecorderFileName));
                }
                else
                {
                    sb.Append(postfixIfDebugMediaNotEnabled);
                }

                sb.Append("<br/>");
                sb.Append("Mixed recording: ");
                if (!string.IsNullOrEmpty(callViewModel.MixedRecorderFileName) && File.Exists(callViewModel.MixedRecorderFileName))
                {
                    sb.AppendFormat(@"<a href='/DownloadRecordedFile?fileName={0}' target='_blank'>download</a>", System.Web.HttpUtility.UrlEncode(callViewModel.MixedRecorderFileName));
                }
                else
                {
                    sb.Append(postfixIfDebugMediaNotEnabled);
                }
                #endregion
            }

            // The page is written whether or not the call was found, using the encoded heading
            // built above.
            var page = sb.ToString();
            webServerCore.WriteContentPage(writer, page, heading);
            #endregion
        }
    }
}
