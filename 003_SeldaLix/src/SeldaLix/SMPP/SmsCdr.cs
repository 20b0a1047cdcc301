/*
 * Keeps an in-memory record of incoming and outgoing SMS and defines the Sms object that flows
 * through the SMPP code. SmsCdr stores entries newest first under a reader-writer lock, capped at
 * 10000, stamps each with the current time, and gives tenant-filtered copies to the web UI.
 * Received messages are also passed on to SmppModule after being recorded. Sms carries addresses,
 * text, the ESME, MC and campaign it belongs to, and the outcome of sending. It also renders
 * itself as an HTML table row through named placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Solsanex.SMPP;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;
using SeldaLix.WebServer;

namespace SeldaLix.SMPP
{
    public class SmsCdr
    {
        /// <summary>
        /// Newest entry first; AddToCdr trims from the tail so that at most 10000 are kept.
        /// </summary>
        private readonly LinkedList<Sms> _smsCdr = new LinkedList<Sms>();
        private readonly ReaderWriterLock _smsCdrLock=new ReaderWriterLock();

        public int CdrCountForDemoReport
        {
            get
            {
                _smsCdrLock.AcquireReaderLock(10000);
                try
                {
                    return _smsCdr.Count;
                }
                finally
                {
                    _smsCdrLock.ReleaseReaderLock();
                }
            }
        }

        public IEnumerable<Sms> CdrForWebUi
        {
            get
            {
                // An empty tenant id stands for an admin, who sees entries from every tenant.
                var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                _smsCdrLock.AcquireReaderLock(10000);
                try
                {
                    // ToList copies the entries while the lock is held, so the caller enumerates a
                    // snapshot that later writes can't change.
                    if(String.IsNullOrEmpty(tId))
                        return _smsCdr.Take(MaxDisplayedSmsCount).ToList();
                    else
                        return _smsCdr.Where(x => x.TenantId == tId).Take(MaxDisplayedSmsCount).ToList();
                }
                finally
                {
                    _smsCdrLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// Stored in the current web user's common fields, so the limit follows whoever is viewing.
        /// </summary>
        public int MaxDisplayedSmsCount
        {
            get { return WebThreadContext.WebUserCommonFields.MaxDisplayedSmsCount; }
            set { WebThreadContext.WebUserCommonFields.MaxDisplayedSmsCount = value; }
        }

        private void AddToCdr(Sms sms)
        {
            if(sms==null)
                throw new ArgumentNullException();
            // Time is set when the SMS enters the CDR, so TimeStr shows that moment.
            sms.Time = DateTime.Now;
            _smsCdrLock.AcquireWriterLock(5000);
            try
            {
                _smsCdr.AddFirst(sms);
                // For example, adding entry 10001 removes the oldest one.
                while (_smsCdr.Count > 10000)
                {
                    _smsCdr.RemoveLast();
                }
            }
            finally
            {
                _smsCdrLock.ReleaseWriterLock();
            }
        }

        public void OnSendingSms(Sms sms)
        {
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "Cdr.OnSendingSms() {0}", (object) sms);
            AddToCdr(sms);
        }

        public void OnReceivedSms(Sms sms)
        {
            Logs.WriteToLog(LogModule.smpp, null, LogLevel.Info, "Cdr.OnReceivedSms() {0}", (object) sms);
            AddToCdr(sms);

            // Passed on after recording, once the writer lock has been released.
            SmppModule.Instance.OnReceivedSms(sms);
        }
    }

    public class Sms : IDataElementForHtmlTable
    {
        /// <summary>
        /// Interlocked.Increment keeps ids unique even when Sms objects are created on several
        /// threads; ToString shows one as sms42.
        /// </summary>
        private readonly long _id = Interlocked.Increment(ref _idCounter);
        private static long _idCounter;
        public string TenantId { get; set; }
        /// <summary>
        /// true for SMS received from an ESME and false for outgoing ones, shown as "in" or "out"
        /// by DirectionStr.
        /// </summary>
        public bool InOrOut;
        public Mc Mc;
        public string McId
        {
            get { return this.Mc?.McId; }
        }
        public Esme Esme;
        public string EsmeId
        {
            get { return this.Esme?.EsmeId; }
        }
        public Solsanex.SMPP.SmppServerClient EsmeClient;
        public SmsCampaign SmsCampaign;
        public string SmsCampaignId
        {
            get { return this.SmsCampaign?.SmsCampaignId; }
        }
        public string MessageId { get; set; }
        public SubmitSm SubmitSmData;
        public double? ResponseDelayMs { get; private set; }
        /// <summary>
        /// Empty until a delay is measured; 12.345 shows as "12.3ms".
        /// </summary>
        public string ResponseDelayStr => ResponseDelayMs == null ? "" : ResponseDelayMs.Value.ToString("0.0")+"ms";
        public void OnMeasuredResponseDelay(double delayMs)
        {
            ResponseDelayMs = delayMs;
            // Also passed to the MC along with the message id when an MC is set.
            Mc?.OnMeasuredResponseDelay(MessageId, delayMs);
        }
        public DateTime Time;
        public string DirectionStr => InOrOut ? "in" : "out";
        public string TimeStr => Time.ToString("yyyy-MM-dd HH:mm:ss.fff");
        public string Source { get; set; }
        public byte SourceNPI;
        /// <summary>
        /// TON is 3 on both addresses unless set otherwise.
        /// </summary>
        public byte SourceTON = 3;
        public string Destination { get; set; }
        public byte DestinationNPI;
        public byte DestinationTON = 3;
        public string Text { get; set; }
        public string CodingStr { get; set; }
        public override string ToString()
        {
            return String.Format("sms{0}", _id);
        }

        /// <summary>
        /// Null until the sender records a response status.
        /// </summary>
        public string TxCommandStatusStr => TxCommandStatus?.ToString();
        public bool TxSucceeded;
        public CommandStatus? TxCommandStatus;
        public Exception TxError;

        string IDataElementForHtmlTable.HtmlTableHeader =>ClientSideBindingProcedures.RenderHtmlPlaceholders(
            "<tr><th>Direction</th><th>MC</th><th>ESME</th><th>SMS campaign</th><th>Time</th><th>Source</th><th>Destination</th><th>Text</th><th>Message Id</th><th>Resp. code</th><th>Resp. delay</th>" +
            (WebThreadContext.CurrentUserIsAdmin && WebThreadContext.EnableMultitenancy ? "<th>Tenant Id</th>" : "") + "</tr>",
            null, true
        );
        /// <summary>
        /// Each s3Text value names a property of this class. The tenant cell is added under the
        /// same condition as its header column, so row and header stay aligned.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow =>
            "<tr><td><s3Text value='DirectionStr' /></td><td><s3Text value='McId' /></td><td><s3Text value='EsmeId' /></td><td><s3Text value='SmsCampaignId' /></td><td><s3Text value='TimeStr' /></td><td><s3Text value='Source' /></td><td><s3Text value='Destination' /></td><td><s3Text value='Text' /></td><td><s3Text value='MessageId' /></td><td><s3Text value='TxCommandStatusStr' /></td><td><s3Text value='ResponseDelayStr' /></td>" +
            (WebThreadContext.CurrentUserIsAdmin && WebThreadContext.EnableMultitenancy ? "<td><s3Text value='TenantId' /></td>" : "") + "</tr>";

        /// <summary>
        /// Combines time to the millisecond, source and destination.
        /// </summary>
        string IDataElementForHtmlTable.Id => TimeStr + Source + Destination;
    }
}
