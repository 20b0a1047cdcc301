/*
 * Holds one record's data with no behaviour: a time, a value and optional paired value, two flags,
 * an optional duration and its group.
 */
using System;

namespace SeldaLix.SIP.Filtering
{
    public class DynamicBlacklistRecord
    {
        public DateTime Time;
        public string Value;
        public string PairedValueNullable;
        public bool Blocked;
        public bool WasRemovedFromGroup;
        public int? AnsweredDurationS;
        public DynamicBlacklistRecordsGroup Group;


    }
}
