using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// How the SIP tester makes outgoing calls: period between creations (fixed or exponential),
	/// calls per tick, the concurrent calls limit and its mode, the total to attempt (0: no limit).
	/// Calls holds the calls that ended while these parameters were in force.
	/// </summary>
	public class StressParameters : BaseNotify
	{
		public const string CallIntervalPdfType_Fixed = "with fixed interval between calls";
		public const string CallIntervalPdfType_Exponential = "with random interval between calls (exponential distribution)";

		private readonly MainViewModel _mainViewModel;

		public StressParameters(MainViewModel mainViewModel)
		{
			_mainViewModel = mainViewModel;
			CallIntervalPdfType = CallIntervalPdfType_Fixed;
			CurrentCallsLimitMode = "incoming+outgoing";
			MaxNumberOfCurrentCalls = 1;
			OutgoingCallsCreationPeriod = 1000;
			NumberOfCallsPerTick = 1;
			Calls = new List<CallViewModel>();
		}

		public string CallIntervalPdfType { get; set; }
		public int MaxNumberOfCurrentCalls { get; set; }
		/// <summary>
		/// Milliseconds between two ticks of the call generator.
		/// </summary>
		public double OutgoingCallsCreationPeriod { get; set; }
		public int NumberOfCallsPerTick { get; set; }
		/// <summary>
		/// 'incoming+outgoing', 'outgoing' or 'incoming': which calls count against MaxNumberOfCurrentCalls.
		/// </summary>
		public string CurrentCallsLimitMode { get; set; }
		/// <summary>
		/// 0 means no limit.
		/// </summary>
		public int MaxNumberOfOutgoingCallsToAttempt { get; set; }
		public TimeSpan? PlannedMeasurementsDuration { get; set; }
		public string StepCallXmlVariableValue { get; set; }

		public List<CallViewModel> Calls { get; private set; }

		public double OutgoingCallsPerSecond
		{
			get { return OutgoingCallsCreationPeriod > 0 ? 1000.0 / OutgoingCallsCreationPeriod * NumberOfCallsPerTick : 0; }
		}

		/// <summary>
		/// The next interval between ticks, in milliseconds: the period, or an exponentially
		/// distributed interval with the period as its mean.
		/// </summary>
		public double GetNextIntervalMs(Random random)
		{
			if (CallIntervalPdfType == CallIntervalPdfType_Exponential)
				return -Math.Log(1 - random.NextDouble()) * OutgoingCallsCreationPeriod;
			return OutgoingCallsCreationPeriod;
		}

		/// <summary>
		/// A copy of the parameters with a copy of the calls list.
		/// </summary>
		public StressParameters Clone()
		{
			var r = (StressParameters)MemberwiseClone();
			lock (Calls)
				r.Calls = new List<CallViewModel>(Calls);
			return r;
		}
	}

	/// <summary>
	/// One step of a stepwise test: what was measured, for how long, under which parameters.
	/// </summary>
	public class MeasurementViewModel : BaseNotify
	{
		public MeasurementViewModel(MeasuredEffect measuredEffect, TimeSpan duration, StressParameters stressParameters)
		{
			MeasuredEffect = measuredEffect;
			Duration = duration;
			StressParameters = stressParameters;
		}

		public MeasuredEffect MeasuredEffect { get; private set; }
		public TimeSpan Duration { get; private set; }
		public StressParameters StressParameters { get; private set; }
	}

	/// <summary>
	/// The figures of a SIP tester run: calls attempted and received, current calls, thread
	/// delays, memory and free disk space; SaveReport writes them as an HTML report.
	/// </summary>
	public class MeasuredEffect : BaseNotify
	{
		private readonly MainViewModel _mainViewModel;

		public MeasuredEffect(MainViewModel mainViewModel)
		{
			_mainViewModel = mainViewModel;
		}

		public int AttemptedCallsCount { get; set; }
		public int ReceivedCallsCount { get; set; }
		public int AnsweredCallsCount { get; set; }
		public int FailedCallsCount { get; set; }
		public int CurrentSskCallsCount { get; set; }
		public double SignalizationThreadCurrentDelayMs { get; set; }
		public double MediaThreadsCurrentDelayMs { get; set; }
		public double SipTesterMemoryMb { get; set; }
		/// <summary>
		/// The least free space of the disks, MB.
		/// </summary>
		public double FreeDiskSpace_min { get; set; }
		public DateTime TimeStarted { get; set; }
		public TimeSpan Duration { get; set; }

		public string SignalizationThreadCurrentDelayString
		{
			get { return string.Format(CultureInfo.InvariantCulture, "{0:0.00}ms", SignalizationThreadCurrentDelayMs); }
		}

		public string MediaThreadsCurrentDelayString
		{
			get { return string.Format(CultureInfo.InvariantCulture, "{0:0.00}ms", MediaThreadsCurrentDelayMs); }
		}

		/// <summary>
		/// Reads the process memory and free disk space now.
		/// </summary>
		public void UpdateSystemFigures()
		{
			SipTesterMemoryMb = Process.GetCurrentProcess().WorkingSet64 / 1048576.0;
			double min = double.MaxValue;
			foreach (var d in DriveInfo.GetDrives())
			{
				try
				{
					if (d.IsReady && d.DriveType == DriveType.Fixed)
						min = Math.Min(min, d.AvailableFreeSpace / 1048576.0);
				}
				catch (Exception)
				{
					// a drive that can't be read is left out
				}
			}
			FreeDiskSpace_min = min == double.MaxValue ? 0 : min;
		}

		public MeasuredEffect Clone()
		{
			return (MeasuredEffect)MemberwiseClone();
		}

		/// <summary>
		/// name/value pairs of the report.
		/// </summary>
		public List<KeyValuePair<string, string>> GetReportFields()
		{
			var s = _mainViewModel != null ? _mainViewModel.OutgoingCallsStressParameters : null;
			var r = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("Product", ProductInfo.ProductTypeAndVersion),
				new KeyValuePair<string, string>("Test ID", _mainViewModel != null ? _mainViewModel.CurrentTestId : null),
				new KeyValuePair<string, string>("Started", TimeStarted.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
				new KeyValuePair<string, string>("Duration", TimeSpanConvertor.StrFromTimeSpan(Duration, false, true)),
				new KeyValuePair<string, string>("Attempted calls", AttemptedCallsCount.ToString()),
				new KeyValuePair<string, string>("Received calls", ReceivedCallsCount.ToString()),
				new KeyValuePair<string, string>("Answered calls", AnsweredCallsCount.ToString()),
				new KeyValuePair<string, string>("Failed calls", FailedCallsCount.ToString()),
				new KeyValuePair<string, string>("Current calls", CurrentSskCallsCount.ToString()),
				new KeyValuePair<string, string>("Signalization thread delay", SignalizationThreadCurrentDelayString),
				new KeyValuePair<string, string>("Media threads delay", MediaThreadsCurrentDelayString),
				new KeyValuePair<string, string>("Memory, MB", SipTesterMemoryMb.ToString("0.0", CultureInfo.InvariantCulture)),
			};
			if (s != null)
			{
				r.Add(new KeyValuePair<string, string>("Max concurrent calls", s.MaxNumberOfCurrentCalls.ToString()));
				r.Add(new KeyValuePair<string, string>("Calls per second", s.OutgoingCallsPerSecond.ToString("0.###", CultureInfo.InvariantCulture)));
			}
			return r;
		}

		/// <summary>
		/// Writes the HTML report: the figures, then the CDR of the calls in memory.
		/// </summary>
		public void SaveReport(string fileName)
		{
			var sb = new StringBuilder();
			sb.Append("<html><head><meta charset='utf-8'/><title>SIP test report</title></head><body><h2>SIP test report</h2><table>");
			foreach (var f in GetReportFields())
				sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", HttpUtility.HtmlEncode(f.Key), HttpUtility.HtmlEncode(f.Value));
			sb.Append("</table>");
			if (_mainViewModel != null && _mainViewModel.Cdr != null)
			{
				List<CallViewModel> calls;
				lock (_mainViewModel.Cdr.MemoryCalls)
					calls = _mainViewModel.Cdr.MemoryCalls.ToList();
				if (calls.Count > 0)
				{
					sb.Append("<h3>CDR</h3><table border='1'><tr>").Append(calls[0].GetTableHeader(null)).Append("</tr>");
					foreach (var c in calls)
						sb.Append("<tr>").Append(c.GetTableRow(null)).Append("</tr>");
					sb.Append("</table>");
				}
			}
			sb.Append("</body></html>");
			string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
			Directory.CreateDirectory(dir);
			File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
		}

		/// <summary>
		/// Saves the report as Logs/Reports/report_yyyyMMdd_HHmmss.htm (withTime) or Logs/Reports/report.htm.
		/// </summary>
		public void SaveReportToLogsDirectory(bool withTime)
		{
			string name = withTime ? "report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".htm" : "report.htm";
			SaveReport(Path.Combine(StaticObjects.BaseDirectory, "Logs", "Reports", name));
		}
	}
}
