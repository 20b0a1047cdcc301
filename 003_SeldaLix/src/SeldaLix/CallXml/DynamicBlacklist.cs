/*
 * Applies a per-tenant, per-id call-counting blacklist to the current call from CallXML. On every
 * execution the element's attributes rewrite the limits of the shared record, and the number in
 * value may be shortened. The record is then moved to the switch clock, asked whether this call is
 * blocked, and told about the processed call. When the call object is later disposed, its answered
 * duration goes back to the same record. Child nodes run only for blocked calls; otherwise the
 * operation completes synchronously.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SeldaLix.SIP.Filtering;
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.CallXml
{
    /// <summary>
    /// Counts calls per number in a per-tenant record keyed by id, and runs the child nodes only
    /// when ProcessCall reports the call as blocked.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    [CallXmlActionAttribute("dynamicblacklist")]
    class DynamicBlacklist : CallXmlAction
    {
        const string attr_id = "id";
        const string attr_maxtime = "maxtime";
        const string attr_maxcount = "maxcount";
        const string attr_maxtotalminutes = "maxtotalminutes";
        const string attr_removeLastDigitsCount = "removelastdigitscount";
        const string attr_value = "value";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            // The action works only on the softswitch product; anywhere else it throws instead of
            // counting.
            if(!ProductInfo.ProductIsSeldalixSoftswitch)
            {
                throw new NotSupportedException();
            }

            var op = new Operation(userCallback);

            string id = session.GetOptionalAttribute(e, attr_id);

            // All sessions of the tenant share these records, so later calls that use the same id
            // reuse a record created here, along with its counts.
            var blacklistRecords = MainViewModel.Instance.DynamicBlacklists.GetCallxmlRecords(session.TenantId);

            SeldaLix.SIP.Filtering.DynamicBlacklist dynamicBlacklistRecord;
            if (!blacklistRecords.TryGetValue(id, out dynamicBlacklistRecord))
            {
                // The first use of an id creates the record, taking the originator of the current
                // call when there is one.
                dynamicBlacklistRecord = new SeldaLix.SIP.Filtering.DynamicBlacklist(
                    session.SipCallNullable?.Originator,
                    null,
                    id,
                    "Number",
                    null);
                blacklistRecords.Add(id, dynamicBlacklistRecord);
            }

            string maxtime = session.GetOptionalAttribute(e, attr_maxtime);
            if (!string.IsNullOrEmpty(maxtime))
            {
                var maxtimeSpan = TimeSpanConvertor.TimeSpanFromStr(maxtime, false);
                // The counting window is held to at most 14 days; a maxtime of 15 days, for
                // example, throws before the record is changed.
                if (maxtimeSpan.TotalDays > 14)
                {
                    throw new CallXmlException(
                        "maxtime='"+maxtime+ "' is too long, this can make RAM overload");
                }
                // The window is stored in minutes, so a 2-hour maxtime becomes 120.
                dynamicBlacklistRecord.DurationM = maxtimeSpan.TotalMinutes;
            }

            {
                // Unlike maxtotalminutes, maxcount is read with the non-optional getter. It
                // overwrites the record's limit on each execution, so the latest element wins for
                // every call that shares the id.
                int newMaxCount = session.GetInt32Attribute(e, attr_maxcount);
                dynamicBlacklistRecord.MaxAttempts = newMaxCount;
            }

            var maxTotalMinutes = session.GetOptionalInt32Attribute(e, attr_maxtotalminutes);

            // A missing maxtotalminutes yields null, which is assigned as is and replaces any
            // earlier limit.
            dynamicBlacklistRecord.MaxTotalMinutes = maxTotalMinutes;

            var sipCall = session.SipCallNullable;

            {
                var ts=TimeSpanConvertor.TimeSpanFromStr(maxtime, false);
                if (ts.TotalDays > 14)
                {
                    throw new CallXmlException(
                        "maxtime='"+maxtime+ "' is too long, this can make RAM overload");
                }
            }
            
            var value= session.GetAttribute(e, attr_value);


            var removeLastDigitsCount = session.GetOptionalInt32Attribute(e, attr_removeLastDigitsCount);
            if(removeLastDigitsCount.HasValue)
            {
                // Truncation example: value 12345 with removelastdigitscount 2 keeps 3 characters,
                // giving 123. A count of 9 gives -4, which is clamped to 0, so value becomes
                // empty.
                int tokeep = value.Length;
                tokeep -= removeLastDigitsCount.Value;
                if (tokeep < 0)
                {
                    tokeep = 0;
                }
                value = value.Substring(0, tokeep);
            }

            var dtNow= session.CallXmlEngine.SSK.DateTimeNow;

            // The record gets the current switch time before the call is judged, and the same
            // dtNow is stamped on the processed call below.
            dynamicBlacklistRecord.OnNewTimeNow(dtNow);
            
            bool blocked;
            dynamicBlacklistRecord.ProcessCall(sipCall, value, out blocked);
            
            // The entry returned here is the handle that OnCallEnded later receives for this call.
            var newRecord = dynamicBlacklistRecord.OnProcessedCall(
                value,
                "",
                dtNow,
                blocked);

            if (sipCall != null)
            {
                sipCall.Disposed += () =>
                {
                    // The duration is in whole seconds, truncated by the cast, so 95.7 s becomes
                    // 95. It is null when AnsweredDuration is null.
                    var callDurationS = (int?)sipCall.AnsweredDuration?.TotalSeconds;
                    dynamicBlacklistRecord.OnCallEnded(
                        newRecord,
                        sipCall,
                        callDurationS);
                };
            }



            // Without child nodes, or when not blocked, the action completes synchronously.
            if (blocked && e.Elements().Any())
            {
                // When the child nodes complete, they drive the outer callback. If they finished
                // synchronously, the outer operation is marked synchronous too, so the caller sees
                // a consistent status.
                session.ExecuteNodes(e, session.CurrentRootNodeCallXmlLocationLocalPath, (ar) =>
                {
                    var op1 = (Operation)ar;
                    session.EndExecuteNodes(ar);
                    if (op1.completedSynchronously)
                    {
                        op.completedSynchronously = true;
                    }
                    op.DoCallback();
                }, true);

                return op;
            }
            else
            {
                op.completedSynchronously = true;
                op.DoCallback();

                return op;
            }
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
