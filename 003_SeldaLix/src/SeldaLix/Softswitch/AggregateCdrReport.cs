/*
 * Holds one aggregate CDR report between an originator and a terminator as plain properties with
 * no logic. Counts are integers, while the short-calls percentage and each metric report are kept
 * as ready-formatted strings.
 */
using SeldaLix.SIP.MvvmLevel;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SeldaLix.Softswitch
{
    public class AggregateCdrReport
    {
        public string OriginatorId { get; set; }

        public string TerminatorId { get; set; }

        /// <summary>
        /// These two period settings have no access modifier, so they are private and only code
        /// inside this class can set them.
        /// </summary>
        int Period_NumberOfRecentDays { get; set; }
        int Period_ShiftInDays { get; set; }

        public string ShortCallsPercentage { get; set; }

        public int AttemptedCallsCount { get; set; }

        public int AnsweredCallsCount { get; set; }


        public List<CallViewModel> Calls { get; set; }
        /// <summary>
        /// This count is stored separately from Calls, and nothing here keeps it equal to
        /// Calls.Count.
        /// </summary>
        public int CallsCount { get; set; }

        public string DistinctCalledIdsCountReport { get; set; }

        public string WhitelistIntersectionReport { get; set; }

        public string BlacklistIntersectionReport { get; set; }

        public string MaxAndAverageChannelsUsageReport { get; set; }

        public string BilledDurationReport { get; set; }

        public string CostReport { get; set; }

        public string RevenueReport { get; set; }

        public string ProfitReport { get; set; }
    }
}
