/*
 * Builds grouped call statistics from CDR CSV files for a web page and exports them. Filter and
 * grouping settings are held as properties, and each setter calls InvalidateResult. Start hands a
 * job to the tenant's CDR reader runner, which feeds every selected file into a reader component
 * that groups calls by number prefix or suffix. The job publishes a sorted list only if the
 * settings version it captured is still current. _statusHtml is written by Start, Cancel and the
 * job, so the page shows whichever wrote last; results are shown as an HTML table or exported by
 * SaveAsCsv.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Runtime.InteropServices;
using SeldaLix.SIP.MvvmLevel;
using static SeldaLix.CallXml.CallXmlEngine;
using System.Diagnostics;
using SeldaLix.WebServer;
using System.IO;
using System.Net;

namespace SeldaLix.Softswitch
{
	public class Cdr2nlProcessor
	{
		string _importedCdrSetId;

		DateTime? _filterMinDestroyedDateTime;
		DateTime? _filterMaxDestroyedDateTime;
		string _filterOriginatorId;
		string _filterTerminatorId;
		string _filterTenantId;
		string _filterCldPrefixes;
		string _filterCliPrefixes;
		string _filterDirection;

		public string ImportedCdrSetId { get { return _importedCdrSetId; } set { _importedCdrSetId = value; InvalidateResult(); } }

		public DateTime? FilterMinDestroyedDateTime { get { return _filterMinDestroyedDateTime; } set { _filterMinDestroyedDateTime = value; InvalidateResult(); } }
		public DateTime? FilterMaxDestroyedDateTime { get { return _filterMaxDestroyedDateTime; } set { _filterMaxDestroyedDateTime = value; InvalidateResult(); } }
		public string FilterOriginatorId { get { return _filterOriginatorId; } set { _filterOriginatorId = value; InvalidateResult(); } }
		public string FilterTerminatorId { get { return _filterTerminatorId; } set { _filterTerminatorId = value; InvalidateResult(); } }
		public string FilterTenantId { get { return _filterTenantId; } set { _filterTenantId = value; InvalidateResult(); } }
		public string FilterCldPrefixes { get { return _filterCldPrefixes; } set { _filterCldPrefixes = value; InvalidateResult(); } }
		public string FilterCliPrefixes { get { return _filterCliPrefixes; } set { _filterCliPrefixes = value; InvalidateResult(); } }
		public string[] FilterDirections { get { return new string[] { "in", "out" }; } }
		public string FilterDirection { get { return _filterDirection; } set { _filterDirection = value; InvalidateResult(); } }
		/// <summary>
		/// Originator and supplier users are rejected here, so only tenant users and admins can
		/// build filters. Non-admins always filter on their own tenant id whatever FilterTenantId
		/// holds. The direction and tenant filters apply only when no imported set is chosen.
		/// Prefix lists typed with ';' become '|' for the or-syntax operator, so "44;33" matches
		/// numbers starting with 44 or 33.
		/// </summary>
		CdrColumnFilter[] GetFilters()
		{
			if (WebThreadContext.CurrentOriginator != null)
				throw new UnauthorizedAccessException();
			if (WebThreadContext.CurrentSupplier != null)
				throw new UnauthorizedAccessException();

			var tenantId = WebThreadContext.CurrentUserIsAdmin ? FilterTenantId : WebThreadContext.TenantIdForCdrFilter;

			var list = new List<CdrColumnFilter>();
			if (string.IsNullOrEmpty(_importedCdrSetId))
				list.Add(new CdrColumnFilter { ColumnName = "Direction", ColumnValue = _filterDirection, Operator = CdrColumnFilterOperator.equals });
			if (!string.IsNullOrEmpty(_filterOriginatorId))
				list.Add(new CdrColumnFilter { ColumnName = "OriginatorId", ColumnValue = _filterOriginatorId, Operator = CdrColumnFilterOperator.equals });
			if (!string.IsNullOrEmpty(_filterTerminatorId))
				list.Add(new CdrColumnFilter { ColumnName = "TerminatorId", ColumnValue = _filterTerminatorId, Operator = CdrColumnFilterOperator.equals });
			if (!string.IsNullOrEmpty(_filterCldPrefixes))
				list.Add(new CdrColumnFilter { ColumnName = "CalledId", ColumnValue = _filterCldPrefixes.Replace(';', '|'), Operator = CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax });
			if (!string.IsNullOrEmpty(_filterCliPrefixes))
				list.Add(new CdrColumnFilter { ColumnName = "CallerId", ColumnValue = _filterCliPrefixes.Replace(';', '|'), Operator = CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax });
			if (!string.IsNullOrEmpty(tenantId) && string.IsNullOrEmpty(_importedCdrSetId))
				list.Add(new CdrColumnFilter { ColumnName = "TenantId", ColumnValue = tenantId, Operator = CdrColumnFilterOperator.equals });

			return list.ToArray();
		}

		/// <summary>
		/// -1 marks a length as unset, and the nullable properties below map null to -1 and back.
		/// Mode is overwritten at the start of each run.
		/// </summary>
		Cdr2nlGroupingParameters _groupingParameters = new Cdr2nlGroupingParameters { CldSuffixLength = -1, CliSuffixLength = -1, CldPrefixLength = -1, CliPrefixLength = -1, Mode = Cdr2nlGroupingMode.Suffix };
		/// <summary>
		/// Default thresholds are at least 1 call, 30 seconds ACD and 0.30 ASR, which the percent
		/// property shows as 30.
		/// </summary>
		CDRA2Parameters _cdra2Parameters = new CDRA2Parameters { R_NumberOfCallsLowerThreshold = 1, R_AcdLowerThreshold = 30, R_AsrLowerThreshold = 0.30 };

		public int? GroupingParametersCldSuffixLength { get { return _groupingParameters.CldSuffixLength != -1 ? (int?)_groupingParameters.CldSuffixLength : null; } set { _groupingParameters.CldSuffixLength = value ?? -1; InvalidateResult(); } }
		public int? GroupingParametersCliSuffixLength { get { return _groupingParameters.CliSuffixLength != -1 ? (int?)_groupingParameters.CliSuffixLength : null; } set { _groupingParameters.CliSuffixLength = value ?? -1; InvalidateResult(); } }
		public int? GroupingParametersCldPrefixLength { get { return _groupingParameters.CldPrefixLength != -1 ? (int?)_groupingParameters.CldPrefixLength : null; } set { _groupingParameters.CldPrefixLength = value ?? -1; InvalidateResult(); } }
		public int? GroupingParametersCliPrefixLength { get { return _groupingParameters.CliPrefixLength != -1 ? (int?)_groupingParameters.CliPrefixLength : null; } set { _groupingParameters.CliPrefixLength = value ?? -1; InvalidateResult(); } }
		public int Cdra2parameters_R_NumberOfCallsLowerThreshold { get { return _cdra2Parameters.R_NumberOfCallsLowerThreshold; } set { _cdra2Parameters.R_NumberOfCallsLowerThreshold = value; InvalidateResult(); } }
		/// <summary>
		/// 0 means no threshold, so storing a real 0 reads back as null, the same as clearing it.
		/// </summary>
		public double? Cdra2parameters_R_AcdLowerThresholdS { get { return _cdra2Parameters.R_AcdLowerThreshold != 0 ? (double?)_cdra2Parameters.R_AcdLowerThreshold : null; } set { _cdra2Parameters.R_AcdLowerThreshold = value ?? 0; InvalidateResult(); } }
		public double? Cdra2parameters_R_AcdUpperThresholdS { get { return _cdra2Parameters.R_AcdUpperThreshold != 0 ? (double?)_cdra2Parameters.R_AcdUpperThreshold : null; } set { _cdra2Parameters.R_AcdUpperThreshold = value ?? 0; InvalidateResult(); } }
		/// <summary>
		/// The ASR is stored as a fraction and shown in percent: setting 30 stores 0.30, and the
		/// getter returns 30 again.
		/// </summary>
		public double? Cdra2parameters_R_AsrLowerThresholdPercents { get { return _cdra2Parameters.R_AsrLowerThreshold != 0 ? (double?)(_cdra2Parameters.R_AsrLowerThreshold*100) : null; } set { _cdra2Parameters.R_AsrLowerThreshold = (value ?? 0) / 100; InvalidateResult(); } }
		public double? Cdra2parameters_R_AsrUpperThresholdPercents { get { return _cdra2Parameters.R_AsrUpperThreshold != 0 ? (double?)(_cdra2Parameters.R_AsrUpperThreshold*100) : null; } set { _cdra2Parameters.R_AsrUpperThreshold = (value ?? 0) / 100; InvalidateResult(); } }

		/// <summary>
		/// Every filter or parameter change drops the previous result, and a run started before
		/// it publishes nothing, so results from older settings are never shown or exported.
		/// </summary>
		void InvalidateResult()
		{
			_settingsVersion++;
			_statusHtml = StatusHtmlNotReady;
			_results = null;
		}

		/// <summary>
		/// The version is captured when a run starts and compared when it ends.
		/// </summary>
		int _settingsVersion;

		const string StatusHtmlNotReady = "<span>[not processed yet, please click 'start']</span>";
		string _statusHtml = StatusHtmlNotReady;
		public string StatusHtml { get { return _statusHtml; } }

		/// <summary>
		/// Each get builds a new command. Filters and user context are read before the job is
		/// queued, so the job uses the values from the request that started it.
		/// </summary>
		public ICommand Start
		{
			get
			{
				return new DelegateCommand(() =>
				{
					string[] files;
					var filters = GetFilters();
					var tenant = WebThreadContext.CurrentTenantCL;
					var originator = WebThreadContext.CurrentOriginator;
					var supplier = WebThreadContext.CurrentSupplier;
					bool isAdmin = WebThreadContext.CurrentUserIsAdmin;

					ImportedCdrSetViewModel importedCdrSet = null;
					if (!string.IsNullOrEmpty(_importedCdrSetId))
						importedCdrSet = MainViewModel.Instance.ImportedCdrSets.ImportedCdrSets.First(x => x.ImportedCdrSetId == _importedCdrSetId);

					// Without an imported set, files are picked by the destroyed-time range, with
					// an open end when a bound is null. With a set, all of its files are used,
					// though the same time bounds still go to the reader.
					if (importedCdrSet == null)
						files = CdrViewModel.EnumerateCsvCdrFiles(_filterMinDestroyedDateTime ?? DateTime.MinValue, _filterMaxDestroyedDateTime ?? DateTime.MaxValue, false).ToArray();
					else
						files = importedCdrSet.Files.Select(x => x.FullFileName).ToArray();

					// Captured here and checked after reading, so settings changed during a long
					// read discard this run.
					var settingsVersion = _settingsVersion;
					// A false return means the runner would not take the job, and the request
					// fails with the exception below.
					if (!tenant.TryInvokeCdrReaderTask(() =>
					{
						// Cleared inside the job, so a Cancel made before the job starts has no
						// effect.
						_canceling = false;
						try
						{
							var sw = Stopwatch.StartNew();
							// Any suffix length selects suffix grouping. For example,
							// CldSuffixLength 4 with the others unset gives Suffix, and all four
							// unset gives Prefix. This changes the shared grouping object.
							if (_groupingParameters.CldSuffixLength != -1 || _groupingParameters.CliSuffixLength != -1)
								_groupingParameters.Mode = Cdr2nlGroupingMode.Suffix;
							else
								_groupingParameters.Mode = Cdr2nlGroupingMode.Prefix;

							var cdrRequest = new CdrRequest(_groupingParameters, _cdra2Parameters);
							var cdrReader = CdrReaderDLL.InstantiateCdrReader();
							var caller = new CdrReaderDLL.CdrReaderCaller(filters);
							bool readSomething = false;
							int rawCallsReportedCount = 0;
							try
							{
								// Total read budget for all files: 10 hours for admins, 1 hour
								// (3,600,000 ms) for others. Each file's elapsed time is
								// subtracted, so later files get what is left.
								double msToRead = (isAdmin ? 10 : 1) * 60 * 60 * 1000;
								foreach (var f in files)
								{
									Logs.WriteToLog(LogModule.web, null, LogLevel.Debug, ">> cdrReader.Read() cdrFileName = '{0}'", f);
									_statusHtml = string.Format("<span>processing file {0}...</span>", Path.GetFileNameWithoutExtension(f));
									var swRead = Stopwatch.StartNew();
									cdrReader.Read(
										StaticObjects.DefaultSettings,
										caller,
										new CdrReaderParameters
										{
											CsvFileName = f,
											MinCreatedTime = CdrViewModel.CdrFieldToCsvString(_filterMinDestroyedDateTime ?? DateTime.MinValue),
											MaxCreatedTime = CdrViewModel.CdrFieldToCsvString(_filterMaxDestroyedDateTime ?? DateTime.MaxValue),
											SelectedColumnNames = null,
											CalculateStatistics = false,
											ReadTimeoutMs = (int)msToRead,
											ReadCalls = false,
											AggregationParameters = cdrRequest
										});
									// Set only after a Read returns without throwing.
									readSomething = true;
									swRead.Stop();
									msToRead -= swRead.Elapsed.TotalMilliseconds;
									// Cancel is checked only between files, so the file being read
									// always finishes first.
									if (_canceling)
										break;
								}

								// Aggregated groups and the raw call count are requested only if
								// at least one file was read.
								if (readSomething)
									cdrReader.ReportAggregatedData(cdrRequest, out rawCallsReportedCount);
							}
							finally
							{
								// In finally, so the COM reader is released even when Read throws.
								if (Marshal.IsComObject(cdrReader)) Marshal.ReleaseComObject(cdrReader);
							}
							// A stale run leaves _results null and the not-ready status set by
							// InvalidateResult.
							if (settingsVersion != _settingsVersion)
								return;
							// Largest groups come first, which is the order Results and SaveAsCsv
							// use.
							_results = cdrRequest.Results.OrderByDescending(x => x.cdra2Result.NumberOfCalls).ToList();
							sw.Stop();
							// Coverage is the calls in groups over all calls read. For example,
							// groups summing 800 calls out of 1000 read give 80.00%.
							if (readSomething)
								_statusHtml = string.Format("<span>ready: {0} records in result, {1} calls read totally. result groups cover {2:0.00}% of input calls. completed in {3:0.0} minutes</span>", _results.Count, rawCallsReportedCount, 100.0 * _results.Sum(x => x.cdra2Result.NumberOfCalls) / rawCallsReportedCount, sw.Elapsed.TotalMinutes);
							else
								_statusHtml = ("<span>no CDR files found for specified dates range</span>");
						}
						catch (COMException ex)
						{
							// This one COM error code is reported as the read timeout. Other COM
							// errors show their message.
							if (ex.ErrorCode == unchecked((int)0xff0bacfa))
								_statusHtml = string.Format("<div style='color: red'>error: CDR request timeout expired. please decrease amount of requested CDR data</div>");
							else
								_statusHtml = "<span style='color: red'>error: " + ex.Message + "</span>";
						}
						catch (Exception ex)
						{
							Logs.OnException(ex, this, "calculating CDR statistics");
							_statusHtml = "<span style='color: red'>error: " + ex.Message + "</span>";
						}
					}))
						throw new InsufficientResourcesException("another CDR reader thread is already running, please try the attempt later");
					// Written after the job is queued, so it can replace a status the job has
					// already set.
					_statusHtml = string.Format("<span>started calculation. please click 'refresh' to see the progress</span>");
				});
			}
		}

		/// <summary>
		/// Shared between Cancel and the running job without locking.
		/// </summary>
		bool _canceling;

		public ICommand Cancel
		{
			get
			{
				return new DelegateCommand(() =>
				{
					// Only raises the flag. The job stops after the current file, and its final
					// status can overwrite this message.
					_canceling = true;
					_statusHtml = "<span>operation was canceled</span>";
				});
			}
		}

		/// <summary>
		/// Tells the reader to use CDR2NL grouping and CDRA2 statistics with the given parameters
		/// and no extra columns. Each reported group is collected in Results.
		/// </summary>
		class CdrRequest : IAggregationParameters
		{
			readonly Cdr2nlGroupingParameters _cdr2nlGroupingParameters;
			readonly CDRA2Parameters _cdra2Parameters;
			public readonly LinkedList<ResultElement> Results = new LinkedList<ResultElement>();
			public CdrRequest(Cdr2nlGroupingParameters cdr2nlGroupingParameters, CDRA2Parameters cdra2Parameters)
			{
				_cdr2nlGroupingParameters = cdr2nlGroupingParameters;
				_cdra2Parameters = cdra2Parameters;
			}

			public int GB_ECV_GetColumnsCount() { return 0; }
			public string GB_ECV_GetColumnName(int columnIndex) { return null; }
			public bool R_NeedOriginatorTotalBilledSeconds() { return false; }
			public bool GB_CDR2NL(out Cdr2nlGroupingParameters p) { p = _cdr2nlGroupingParameters; return true; }
			public bool R_NeedCDRA2(out CDRA2Parameters p) { p = _cdra2Parameters; return true; }
			public void Report(IAggregatedGroupedElement element)
			{
				Results.AddLast(new ResultElement
				{
					cdr2nlResult = element.R_GetCDR2NL(),
					cdra2Result = element.R_GetCDRA2()
				});
				// Each element is released once its two results are copied out.
				if (Marshal.IsComObject(element)) Marshal.ReleaseComObject(element);
			}
		}

		public class ResultElement : IDataElementForHtmlTable
		{
			#region IDataElementForHtmlTable Members
			public CDRA2Result cdra2Result;
			public Cdr2nlResult cdr2nlResult;
			string IDataElementForHtmlTable.HtmlTableHeader
			{
				get { return "<tr><th>CLI suffix</th><th>CLD suffix</th><th>Ncalls</th><th>ASR</th><th>ACD</th></tr>"; }
			}
			string IDataElementForHtmlTable.HtmlTableRow
			{
				get
				{
					string asr = null;
					// ASR is connected calls over all calls, so 45 of 150 gives 30.00%. With no
					// calls it stays null and the cell is empty.
					if (cdra2Result.NumberOfCalls != 0)
						asr = string.Format("{0:0.00}%", 100.0 * cdra2Result.NumberOfConnectedCalls / cdra2Result.NumberOfCalls);
					string acd = null;
					if (cdra2Result.NumberOfConnectedCalls != 0)
						acd = TimeSpanConvertor.StrFromTimeSpan(TimeSpan.FromSeconds(cdra2Result.TotalAnsweredDurationS / cdra2Result.NumberOfConnectedCalls), true, true);
					// Group keys are HTML-encoded before they go into the page.
					return string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>", WebUtility.HtmlEncode(Convert.ToString(cdr2nlResult.CliXfix)), WebUtility.HtmlEncode(Convert.ToString(cdr2nlResult.CldXfix)), cdra2Result.NumberOfCalls, asr, acd);
				}
			}
			string IDataElementForHtmlTable.Id { get { return null; } }
			#endregion
		}

		int _displayMaxResultsCount = 100;
		/// <summary>
		/// Values are clamped to the range 1 to 5000, so 0 becomes 1 and 9000 becomes 5000.
		/// </summary>
		public int DisplayMaxResultsCount { get { return _displayMaxResultsCount; } set { if (value < 1) value = 1; else if (value > 5000) value = 5000; _displayMaxResultsCount = value; } }
		/// <summary>
		/// The field is copied to a local first, so an InvalidateResult between the check and Take
		/// cannot pass null to Take.
		/// </summary>
		public IEnumerable<ResultElement> Results { get { var ret = _results; if (ret == null) return null; return ret.Take(DisplayMaxResultsCount); } }
		List<ResultElement> _results;

		const string SaveAsCsv_Mode_CLD = "CLD (B)";
		const string SaveAsCsv_Mode_CLI = "CLI (A)";
		const string SaveAsCsv_Mode_CLI_CLD = "CLI+CLD (A+B)";
		const string SaveAsCsv_Mode_FullInfo = "Full info";
		public string[] SaveAsCsv_Modes { get { return new string[] { SaveAsCsv_Mode_CLD, SaveAsCsv_Mode_CLI, SaveAsCsv_Mode_CLI_CLD, SaveAsCsv_Mode_FullInfo }; } }
		string _saveAsCsv_Mode = SaveAsCsv_Mode_FullInfo;
		public string SaveAsCsv_Mode { get { return _saveAsCsv_Mode; } set { _saveAsCsv_Mode = value; } }
		/// <summary>
		/// Exports every result in call-count order, not only the DisplayMaxResultsCount shown. It
		/// throws while no run has published results. The delimiter comes from settings, with the
		/// reader default when that setting is empty.
		/// </summary>
		public string SaveAsCsv()
		{
			if (_results == null)
				throw new ArgumentException("results are not ready");
			var s = new StringBuilder();
			var csvDelimiter = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, CsvReader.DefaultCsvDelimiter);
			switch (_saveAsCsv_Mode)
			{
				case SaveAsCsv_Mode_CLI: s.Append("CLI_suffix\r\n"); break;
				case SaveAsCsv_Mode_CLD: s.Append("CLD_suffix\r\n"); break;
				case SaveAsCsv_Mode_CLI_CLD: s.AppendFormat("CLI_suffix{0}CLD_suffix\r\n", csvDelimiter); break;
				case SaveAsCsv_Mode_FullInfo: s.AppendFormat("CLI_suffix{0}CLD_suffix{0}N_total{0}N_connected{0}ACD_seconds\r\n", csvDelimiter); break;
				// The mode setter accepts any string, so a value outside the four modes fails
				// here.
				default: throw new Exception();
			}
			foreach (var x in _results)
			{
				switch (_saveAsCsv_Mode)
				{
					case SaveAsCsv_Mode_CLI: s.AppendFormat("{0}\r\n", x.cdr2nlResult.CliXfix); break;
					case SaveAsCsv_Mode_CLD: s.AppendFormat("{0}\r\n", x.cdr2nlResult.CldXfix); break;
					case SaveAsCsv_Mode_CLI_CLD: s.AppendFormat("{1}{0}{2}\r\n", csvDelimiter, x.cdr2nlResult.CliXfix, x.cdr2nlResult.CldXfix); break;
					// ACD is written as 0 for groups with no connected calls.
					case SaveAsCsv_Mode_FullInfo: s.AppendFormat("{1}{0}{2}{0}{3}{0}{4}{0}{5}\r\n", csvDelimiter, x.cdr2nlResult.CliXfix, x.cdr2nlResult.CldXfix, x.cdra2Result.NumberOfCalls, x.cdra2Result.NumberOfConnectedCalls, x.cdra2Result.NumberOfConnectedCalls == 0 ? 0 : x.cdra2Result.TotalAnsweredDurationS / x.cdra2Result.NumberOfConnectedCalls); break;
					default: throw new Exception();
				}
			}
			return s.ToString();
		}

		public Cdr2nlProcessor()
		{
			// The default range starts at midnight yesterday and has no upper bound. Outgoing
			// calls are the default.
			_filterMinDestroyedDateTime = DateTime.Now.Date.AddDays(-1);
			_filterDirection = "out";
		}
	}
}
