using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    // The CDR reader: a native COM DLL that reads the CSV CDR files with column filters, calculates statistics,
    // groups calls (CDR2NL/CDRA2) and re-rates calls for the rates analyser. Declared here as its callers use it;
    // its replacement is stubs/CdrReader (CsvCdrReader).

    public static class CdrReaderDLL
    {
        /// <summary>
        /// Number of CDR reads running now; the callers increment and decrement it around a read.
        /// </summary>
        public static int CdrReaderThreadsCount;

        public static ICdrReader InstantiateCdrReader()
        {
            return new CsvCdrReader();
        }

        /// <summary>
        /// What the reader calls back: the column filters that a row must pass, the callback that gets the
        /// selected column values of each passed row (returns false to stop reading), and the statistics the
        /// reader calculated (null until a read with CalculateStatistics).
        /// </summary>
        public class CdrReaderCaller
        {
            public readonly CdrColumnFilter[] Filters;
            public readonly Func<string[], bool> OnReadCall;
            public CdrStatistics? Statistics;

            public CdrReaderCaller(CdrColumnFilter[] filters, Func<string[], bool> onReadCall = null)
            {
                Filters = filters ?? new CdrColumnFilter[0];
                OnReadCall = onReadCall;
            }
        }
    }

    public interface ICdrReader
    {
        void Read(ISettings settings, CdrReaderDLL.CdrReaderCaller caller, CdrReaderParameters parameters);
        /// <summary>
        /// Reports the total cost per price list of the calls read with a RatesCdrAnalyserCaller.
        /// </summary>
        void ReportToRatesCdrAnalyser();
        /// <summary>
        /// Reports the aggregated groups of the calls read with AggregationParameters; gives the count of calls read.
        /// </summary>
        void ReportAggregatedData(IAggregationParameters aggregationParameters, out int rawCallsReportedCount);
    }

    public class CdrReaderParameters
    {
        public string CsvFileName;
        /// <summary>
        /// Bounds of the Created column, in the CSV format of CdrViewModel.CdrFieldToCsvString.
        /// </summary>
        public string MinCreatedTime;
        public string MaxCreatedTime;
        public string[] SelectedColumnNames;
        public bool CalculateStatistics;
        public int ReadTimeoutMs;
        public bool ReadCalls;
        public IAggregationParameters AggregationParameters;
        public IRatesCdrAnalyserCaller RatesCdrAnalyserCaller;
    }

    public enum CdrColumnFilterOperator
    {
        equals,
        /// <summary>
        /// The value is a list separated by '|'; the column equals any of them.
        /// </summary>
        equals_orSyntax,
        notEqualsToAnyInList,
        contains,
        startsWith,
        /// <summary>
        /// The value is a list of prefixes separated by '|'; a leading '+' of the column is ignored.
        /// </summary>
        startsWith_ignoreLeadingPlus_orSyntax,
        lessThan_decimal,
        greaterThan_decimal,
    }

    public class CdrColumnFilter
    {
        public string ColumnName;
        public string ColumnValue;
        public CdrColumnFilterOperator Operator;
    }

    /// <summary>
    /// Statistics of the read calls. Durations in seconds (AnsweredDurationMs in ms), ACD in minutes, ASR and
    /// the rates as fractions (0..1), money in the tenant's base currency.
    /// </summary>
    public struct CdrStatistics
    {
        public int TotalNumberOfCalls;
        public int NumberOfCompletedCalls;
        public double BilledDurationS;
        public double BilledTerminatorDurationS;
        public double AnsweredDurationMs;
        public double Sales;
        public double Cost;
        public double Profit;
        public double ASR;
        public double CancelRate;
        public double CallerDisconnectionRate;
        public double ACD;
        public int MaxChannelsCount;
        public double ChannelsCount99percentile;
        public double AverageChannelsCount;
    }

    public enum Cdr2nlGroupingMode
    {
        Suffix,
        Prefix,
    }

    /// <summary>
    /// Groups calls by the CLI and CLD suffix (or prefix) of the given lengths; -1 means not set.
    /// </summary>
    public struct Cdr2nlGroupingParameters
    {
        public int CldSuffixLength;
        public int CliSuffixLength;
        public int CldPrefixLength;
        public int CliPrefixLength;
        public Cdr2nlGroupingMode Mode;
    }

    /// <summary>
    /// Thresholds of the groups reported: a group is reported when it has at least R_NumberOfCallsLowerThreshold
    /// calls and its ACD (seconds) and ASR (fraction) are within the thresholds; 0 means no threshold.
    /// </summary>
    public struct CDRA2Parameters
    {
        public int R_NumberOfCallsLowerThreshold;
        public double R_AcdLowerThreshold;
        public double R_AcdUpperThreshold;
        public double R_AsrLowerThreshold;
        public double R_AsrUpperThreshold;
    }

    public struct Cdr2nlResult
    {
        public string CliXfix;
        public string CldXfix;
    }

    public struct CDRA2Result
    {
        public int NumberOfCalls;
        public int NumberOfConnectedCalls;
        public double TotalAnsweredDurationS;
    }

    /// <summary>
    /// What to aggregate: extra grouping columns (GB_ECV_*), CDR2NL grouping and the CDRA2 statistics; the
    /// reader reports each group through Report.
    /// </summary>
    public interface IAggregationParameters
    {
        int GB_ECV_GetColumnsCount();
        string GB_ECV_GetColumnName(int columnIndex);
        bool R_NeedOriginatorTotalBilledSeconds();
        bool GB_CDR2NL(out Cdr2nlGroupingParameters p);
        bool R_NeedCDRA2(out CDRA2Parameters p);
        void Report(IAggregatedGroupedElement element);
    }

    public interface IAggregatedGroupedElement
    {
        Cdr2nlResult R_GetCDR2NL();
        CDRA2Result R_GetCDRA2();
    }
}
