/*
 * Chooses a SIP server for outgoing requests from one domain's SRV records, using priority
 * failover with a weighted random choice inside the selected priority. It stores only the selected
 * priority value, not a record. GetServerUriForRequest first lets the SrvRecordsForDomain refresh
 * itself and checks the selection again, then picks a host and port by weight. OnRequestFailed
 * moves on to the next higher priority value, wrapping to the lowest after the highest.
 */
using System;
using System.Linq;

namespace SeldaLix.Softswitch
{
    public class SrvUacFailoverManager
    {
        private SrvRecordsForDomain _srvRecords;
        private readonly string _name;
        /// <summary>
        /// Holds a priority value, not a record, so the selection survives a DNS refresh as long as
        /// some record still has that priority.
        /// </summary>
        private int? _currentlySelectedRecordPriority;

        public SrvUacFailoverManager(SrvRecordsForDomain srvRecords, string name)
        {
            _name = name;
            _srvRecords = srvRecords;
            InitializeCurrentlySelectedRecordIfNeeded();
        }

        public override string ToString() => _name;

        private void InitializeCurrentlySelectedRecordIfNeeded()
        {
            // Selects the first record's priority, which is the lowest after sorting. If the
            // record list is empty, First() throws, including during construction.
            if (_currentlySelectedRecordPriority == null ||
                _srvRecords.SrvRecords.Any(x => x.Priority == _currentlySelectedRecordPriority.Value) == false)
            {
                // текущая выбранная запись не найдена
                _currentlySelectedRecordPriority = _srvRecords.SrvRecords.First().Priority;
            }
        }

        private void SwitchToNextPriority()
        {
            SipSrvRecord nextRecordToTry = null;
            if (_currentlySelectedRecordPriority != null)
            {
                // Records are sorted by ascending priority, so this finds the next distinct higher
                // value. With priorities 10, 10 and 20, a current 10 becomes 20. From 20 nothing
                // is higher, and the code below wraps back to 10.
                nextRecordToTry = _srvRecords.SrvRecords.FirstOrDefault(x => x.Priority > _currentlySelectedRecordPriority.Value);
            }

            if (nextRecordToTry == null)
            {
                nextRecordToTry = _srvRecords.SrvRecords.FirstOrDefault();
            }

            if (nextRecordToTry == null)
            {
                // Reached only when the record list is empty.
                throw new Exception("failed to switch to next priority");
            }
            _currentlySelectedRecordPriority = nextRecordToTry.Priority;
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                    "@ SrvUacFailoverManager.SwitchToNextPriority() switched to priority {0}, record: {1}",
                    _currentlySelectedRecordPriority,
                    nextRecordToTry);
            }
        }

        public void OnRequestFailed()
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SrvUacFailoverManager.OnRequestFailed()");
            }
            SwitchToNextPriority();
        }

        public void GetServerUriForRequest(DateTime timeNowUtc, out string host, out int port)
        {
            // попытка обновить информацию из DNS
            if (_srvRecords.RefreshIfTtlIsExpired(timeNowUtc))
            {
                // после обновления могли исчезнуть старые записи
                InitializeCurrentlySelectedRecordIfNeeded();
            }

            // After a refresh the selection check has already run, so this set is empty only when
            // the stored priority points at records that are gone without a refresh.
            var records = _srvRecords.SrvRecords
                .Where(x => x.Priority == _currentlySelectedRecordPriority.Value)
                .ToArray();

            if (records.Length == 0)
            {
                throw new Exception("no records for priority = " + _currentlySelectedRecordPriority);
            }

            // A cumulative-weight pick: records with weights 3 and 1 give a total of 4 and a
            // threshold from 0 to 3. Thresholds 0 to 2 stop at the first record, since 3 is
            // greater than the threshold, and 3 stops at the second, since 4 is greater than 3.
            // The split is 3 to 1.
            var totalWeight = records.Sum(x => x.Weight);
            int threshold = this._srvRecords.Rnd.Next(totalWeight);
            int running_weight = 0;
            SipSrvRecord rec = null;
            foreach (var x in records)
            {
                running_weight += x.Weight;
                if (running_weight > threshold)
                {
                    rec = x;
                    break;
                }
            }

            // Reached only when the whole group has weight 0. Next(0) returns 0, and no running
            // sum exceeds it. Then each record of the group is picked with equal chance.
            if (rec == null)
            {
                rec = records[this._srvRecords.Rnd.Next(records.Length)];
            }

            host = rec.Host;
            port = rec.Port;
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "<< SrvUacFailoverManager.GetServerUriForRequest() returns {0}:{1}", host, port);
            }
        }

        /// <summary>
        /// A fixed 500 ms, independent of failures or selected priority.
        /// </summary>
        public TimeSpan TimeToWaitTillNextTrial => TimeSpan.FromMilliseconds(500);
    }
}
