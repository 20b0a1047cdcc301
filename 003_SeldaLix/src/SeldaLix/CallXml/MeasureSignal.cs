using System;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// &lt;measuresignal maxtime="5s" maxlevelvar="level" callLeg="a|b"/&gt; listens to the call for
	/// maxtime and stores the highest signal level heard (dB) in maxlevelvar.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("measuresignal")]
	public class MeasureSignal : CallXmlAction
	{
		private const string attr_maxlevelvar = "maxlevelvar";

		/// <summary>
		/// Stores what the detector measured in the variables that e names (maxlevelvar); without a
		/// detector nothing is stored.
		/// </summary>
		public static void SaveMeasuredSignal(CallXmlSession session, XElement e, ISignalDetector sd)
		{
			if (sd == null)
			{
				return;
			}

			string maxLevelVar = session.GetOptionalAttribute(e, attr_maxlevelvar);
			if (!string.IsNullOrEmpty(maxLevelVar))
			{
				session.SetVariable(maxLevelVar, sd.MaxLevelDb.ToString(StaticObjects.CultureInfoEnUs));
			}
		}

		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);

			SipCall call = (session.GetOptionalAttribute(e, "callLeg") ?? "a").ToLower() == "b" ? session.SipCall_LegB : session.SipCall;
			if (call == null || call.IsDisposed)
			{
				throw new CallXmlException("no live call to measure the signal of");
			}

			TimeSpan maxTime = session.GetTimeSpanAttribute(e, "maxtime");
			// A threshold no signal reaches: the detector only measures.
			ISignalDetector sd = call.CreateCallXmlLevelSignalDetector(
				new SignalDetectorParameters { ExpectedSignalEventType = SignalEventType.Signal, LevelThresholdDb = double.MaxValue, TimeThresholdMs = 0 },
				(signalEventDt, measuredSignalDuration) => { });

			session.CallXmlEngine.SSK.DelayedEvents.Add(maxTime, () =>
			{
				if (!call.IsDisposed)
				{
					SaveMeasuredSignal(session, e, sd);
				}
				op.DoCallback();
			});

			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
