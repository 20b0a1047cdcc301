// Replaces the native CDR reader DLL (CdrReaderDLL, a COM object behind ICdrReader): reads one CSV
// CDR file per Read (delimiter from the settings, columns by the header line, repeated header lines
// skipped), keeps the rows that pass the column filters and the Created bounds, hands the selected
// columns of each to the caller, and accumulates over the files read the statistics, the CDR2NL /
// CDRA2 groups and the re-rating per price list that its callers report. Errors are COMExceptions
// with the codes the callers check.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeldaLix
{
	public class CsvCdrReader : ICdrReader
	{
		public const int E_READ_TIMEOUT_EXPIRED = -16012038;
		public const int E_ABORTED_BY_CALLER = -16012039;

		// statistics, over every file read for the same caller
		CdrReaderDLL.CdrReaderCaller _statisticsCaller;
		int _calls, _connected, _cancelled, _callerHangups;
		double _billedS, _billedTerminatorS, _answeredMs, _sales, _cost;
		readonly List<KeyValuePair<DateTime, DateTime>> _callTimes = new List<KeyValuePair<DateTime, DateTime>>();

		// CDR2NL / CDRA2 groups
		readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();
		int _aggregatedCalls;

		// rates analyser: per price list its (prefix, rate per second) and the total cost
		IRatesCdrAnalyserCaller _ratesCaller;
		List<KeyValuePair<string, double>[]> _rates;
		double[] _totalCosts;

		class Group : IAggregatedGroupedElement
		{
			public Cdr2nlResult Cdr2nl;
			public CDRA2Result Cdra2;
			public Cdr2nlResult R_GetCDR2NL() { return Cdr2nl; }
			public CDRA2Result R_GetCDRA2() { return Cdra2; }
		}

		public void Read(ISettings settings, CdrReaderDLL.CdrReaderCaller caller, CdrReaderParameters parameters)
		{
			var sw = Stopwatch.StartNew();
			string delimiter = settings.GetStringSettingsValue(SettingsNames.CsvDelimiter);
			if (string.IsNullOrEmpty(delimiter))
				delimiter = CallXml.CallXmlEngine.CsvReader.DefaultCsvDelimiter;
			var delimiters = new[] { delimiter };
			if (parameters.CalculateStatistics && _statisticsCaller != caller)
				ResetStatistics(caller);
			using (var reader = new StreamReader(parameters.CsvFileName, true))
			{
				string headerLine = reader.ReadLine();
				if (headerLine == null)
					return;
				var header = headerLine.Split(delimiters, StringSplitOptions.None).Select(x => x.Trim()).ToList();
				Func<string[], string, string> column = (row, name) =>
				{
					int i = header.IndexOf(name);
					return i == -1 || i >= row.Length ? "" : row[i];
				};
				var selected = parameters.SelectedColumnNames ?? header.ToArray();
				bool checkCreated = header.Contains("Created");
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (sw.ElapsedMilliseconds > parameters.ReadTimeoutMs)
						throw new COMException("CDR read timeout expired", E_READ_TIMEOUT_EXPIRED);
					if (line.Length == 0 || line == headerLine)
						continue;
					var row = line.Split(delimiters, StringSplitOptions.None);
					string created = column(row, "Created");
					if (checkCreated && (parameters.MinCreatedTime != null && string.CompareOrdinal(created, parameters.MinCreatedTime) < 0
						|| parameters.MaxCreatedTime != null && string.CompareOrdinal(created, parameters.MaxCreatedTime) >= 0))
						continue;
					if (!caller.Filters.All(f => Passes(column(row, f.ColumnName), f)))
						continue;
					if (parameters.CalculateStatistics)
						AddToStatistics(row, column);
					if (parameters.AggregationParameters != null)
						Aggregate(parameters.AggregationParameters, row, column);
					if (parameters.RatesCdrAnalyserCaller != null)
						Rate(parameters.RatesCdrAnalyserCaller, column(row, "CalledId"), Number(column(row, "Answered_Duration")) / 1000);
					if (parameters.ReadCalls && caller.OnReadCall != null && !caller.OnReadCall(selected.Select(x => column(row, x)).ToArray()))
						throw new COMException("CDR loading was aborted", E_ABORTED_BY_CALLER);
				}
			}
			if (parameters.CalculateStatistics)
				caller.Statistics = GetStatistics();
		}

		static double Number(string s)
		{
			double d;
			return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
		}

		static bool Passes(string value, CdrColumnFilter f)
		{
			string filterValue = f.ColumnValue ?? "";
			var list = filterValue.Split('|');
			switch (f.Operator)
			{
				case CdrColumnFilterOperator.equals:
					return value == filterValue;
				case CdrColumnFilterOperator.equals_orSyntax:
					return list.Contains(value);
				case CdrColumnFilterOperator.notEqualsToAnyInList:
					return !list.Contains(value);
				case CdrColumnFilterOperator.contains:
					return value.Contains(filterValue);
				case CdrColumnFilterOperator.startsWith:
					return value.StartsWith(filterValue, StringComparison.Ordinal);
				case CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax:
					return list.Any(x => value.TrimStart('+').StartsWith(x.TrimStart('+'), StringComparison.Ordinal));
				case CdrColumnFilterOperator.lessThan_decimal:
					return (decimal)Number(value) < decimal.Parse(filterValue, NumberStyles.Float, CultureInfo.InvariantCulture);
				case CdrColumnFilterOperator.greaterThan_decimal:
					return (decimal)Number(value) > decimal.Parse(filterValue, NumberStyles.Float, CultureInfo.InvariantCulture);
				default:
					throw new COMException("unknown CDR column filter operator " + f.Operator);
			}
		}

		/// <summary>
		/// A call is connected when it has an answer time or (CDR without one, e.g. imported) an answered duration.
		/// </summary>
		static bool IsConnected(string[] row, Func<string[], string, string> column)
		{
			return column(row, "Answered").Length > 0 || Number(column(row, "Answered_Duration")) > 0;
		}

		void ResetStatistics(CdrReaderDLL.CdrReaderCaller caller)
		{
			_statisticsCaller = caller;
			_calls = _connected = _cancelled = _callerHangups = 0;
			_billedS = _billedTerminatorS = _answeredMs = _sales = _cost = 0;
			_callTimes.Clear();
		}

		void AddToStatistics(string[] row, Func<string[], string, string> column)
		{
			_calls++;
			bool connected = IsConnected(row, column);
			// the caller is the remote side of an incoming call and the local side of an outgoing one
			bool releasedByCaller = (column(row, "Direction") == "in") == (column(row, "ReleasedBy") == "remote");
			if (connected)
				_connected++;
			if (releasedByCaller && connected)
				_callerHangups++;
			else if (releasedByCaller)
				_cancelled++;
			double billedMinutes = Number(column(row, "Billed_Duration")), billedTerminatorMinutes = Number(column(row, "Billed_Terminator_Duration"));
			_billedS += billedMinutes * 60;
			_billedTerminatorS += billedTerminatorMinutes * 60;
			_answeredMs += Number(column(row, "Answered_Duration"));
			_sales += billedMinutes * Number(column(row, "Billed_Rate"));
			_cost += billedTerminatorMinutes * Number(column(row, "Terminator_Rate"));
			DateTime created, destroyed;
			if (DateTime.TryParseExact(column(row, "Created"), SIP.MvvmLevel.CdrViewModel.CsvDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out created)
				&& DateTime.TryParseExact(column(row, "Destroyed"), SIP.MvvmLevel.CdrViewModel.CsvDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out destroyed)
				&& destroyed >= created)
				_callTimes.Add(new KeyValuePair<DateTime, DateTime>(created, destroyed));
		}

		/// <summary>
		/// The statistics so far; the channels (concurrent calls) over the time from the first call's
		/// start to the last call's end: their maximum, their 99% percentile by time and their average.
		/// </summary>
		CdrStatistics GetStatistics()
		{
			var s = new CdrStatistics
			{
				TotalNumberOfCalls = _calls, NumberOfCompletedCalls = _connected, BilledDurationS = _billedS, BilledTerminatorDurationS = _billedTerminatorS,
				AnsweredDurationMs = _answeredMs, Sales = _sales, Cost = _cost, Profit = _sales - _cost,
				ASR = _calls == 0 ? 0 : (double)_connected / _calls, CancelRate = _calls == 0 ? 0 : (double)_cancelled / _calls,
				CallerDisconnectionRate = _connected == 0 ? 0 : (double)_callerHangups / _connected,
				ACD = _connected == 0 ? 0 : _answeredMs / 1000 / 60 / _connected,
			};
			var events = _callTimes.Select(x => new KeyValuePair<DateTime, int>(x.Key, 1)).Concat(_callTimes.Select(x => new KeyValuePair<DateTime, int>(x.Value, -1)))
				.OrderBy(x => x.Key).ThenBy(x => x.Value).ToList();
			if (events.Count == 0)
				return s;
			var timeByCount = new Dictionary<int, double>();
			int channels = 0;
			for (int i = 0; i < events.Count; i++)
			{
				channels += events[i].Value;
				s.MaxChannelsCount = Math.Max(s.MaxChannelsCount, channels);
				if (i + 1 < events.Count)
				{
					double seconds = (events[i + 1].Key - events[i].Key).TotalSeconds;
					timeByCount[channels] = (timeByCount.ContainsKey(channels) ? timeByCount[channels] : 0) + seconds;
				}
			}
			double total = timeByCount.Values.Sum();
			if (total <= 0)
				return s;
			s.AverageChannelsCount = timeByCount.Sum(x => x.Key * x.Value) / total;
			double covered = 0;
			foreach (var x in timeByCount.OrderBy(x => x.Key))
			{
				covered += x.Value;
				s.ChannelsCount99percentile = x.Key;
				if (covered >= 0.99 * total)
					break;
			}
			return s;
		}

		static string Xfix(string number, int length, bool suffix)
		{
			if (length < 0)
				return null;
			if (number.Length <= length)
				return number;
			return suffix ? number.Substring(number.Length - length) : number.Substring(0, length);
		}

		void Aggregate(IAggregationParameters a, string[] row, Func<string[], string, string> column)
		{
			_aggregatedCalls++;
			Cdr2nlGroupingParameters g;
			var cdr2nl = new Cdr2nlResult();
			if (a.GB_CDR2NL(out g))
			{
				bool suffix = g.Mode == Cdr2nlGroupingMode.Suffix;
				cdr2nl.CliXfix = Xfix(column(row, "CallerId"), suffix ? g.CliSuffixLength : g.CliPrefixLength, suffix);
				cdr2nl.CldXfix = Xfix(column(row, "CalledId"), suffix ? g.CldSuffixLength : g.CldPrefixLength, suffix);
			}
			string key = cdr2nl.CliXfix + "\n" + cdr2nl.CldXfix;
			for (int i = 0; i < a.GB_ECV_GetColumnsCount(); i++)
				key += "\n" + column(row, a.GB_ECV_GetColumnName(i));
			Group group;
			if (!_groups.TryGetValue(key, out group))
				_groups.Add(key, group = new Group { Cdr2nl = cdr2nl });
			group.Cdra2.NumberOfCalls++;
			if (IsConnected(row, column))
			{
				group.Cdra2.NumberOfConnectedCalls++;
				group.Cdra2.TotalAnsweredDurationS += Number(column(row, "Answered_Duration")) / 1000;
			}
		}

		public void ReportAggregatedData(IAggregationParameters aggregationParameters, out int rawCallsReportedCount)
		{
			rawCallsReportedCount = _aggregatedCalls;
			CDRA2Parameters p;
			bool thresholds = aggregationParameters.R_NeedCDRA2(out p);
			foreach (var g in _groups.Values)
			{
				var r = g.Cdra2;
				double asr = (double)r.NumberOfConnectedCalls / r.NumberOfCalls;
				double acdS = r.NumberOfConnectedCalls == 0 ? 0 : r.TotalAnsweredDurationS / r.NumberOfConnectedCalls;
				if (thresholds && (r.NumberOfCalls < p.R_NumberOfCallsLowerThreshold || p.R_AcdLowerThreshold != 0 && acdS < p.R_AcdLowerThreshold
					|| p.R_AcdUpperThreshold != 0 && acdS > p.R_AcdUpperThreshold || p.R_AsrLowerThreshold != 0 && asr < p.R_AsrLowerThreshold
					|| p.R_AsrUpperThreshold != 0 && asr > p.R_AsrUpperThreshold))
					continue;
				aggregationParameters.Report(g);
			}
		}

		/// <summary>
		/// Adds the call's cost under every price list: the rate of the longest prefix of the CLD
		/// (without a leading '+') times the answered seconds.
		/// </summary>
		void Rate(IRatesCdrAnalyserCaller ratesCaller, string calledId, double answeredS)
		{
			if (_ratesCaller != ratesCaller)
			{
				_ratesCaller = ratesCaller;
				_rates = new List<KeyValuePair<string, double>[]>();
				for (int i = 0; i < ratesCaller.GetPricelistsCount(); i++)
				{
					var rates = new KeyValuePair<string, double>[ratesCaller.GetPricelistRatesCount(i)];
					for (int j = 0; j < rates.Length; j++)
					{
						string prefix;
						double ratePerSecond;
						ratesCaller.GetPricelistRate(i, j, out prefix, out ratePerSecond);
						rates[j] = new KeyValuePair<string, double>((prefix ?? "").TrimStart('+'), ratePerSecond);
					}
					_rates.Add(rates.OrderByDescending(x => x.Key.Length).ToArray());
				}
				_totalCosts = new double[_rates.Count];
			}
			calledId = calledId.TrimStart('+');
			for (int i = 0; i < _rates.Count; i++)
			{
				var rate = _rates[i].FirstOrDefault(x => calledId.StartsWith(x.Key, StringComparison.Ordinal));
				_totalCosts[i] += rate.Value * answeredS;
			}
		}

		public void ReportToRatesCdrAnalyser()
		{
			for (int i = 0; _ratesCaller != null && i < _totalCosts.Length; i++)
				_ratesCaller.Report(i, _totalCosts[i]);
		}
	}
}
