using System;
using System.Xml.Linq;
using SeldaLix.Softswitch;
using SeldaLix.Softswitch.PointsAlgorithms;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// &lt;recordcall value="100" recorderId="rx" mode="rx|tx" uploadToUrls="url1;url2"/&gt; records
	/// value percent of the calls (100: every call) into a WAV file named after the call and the
	/// recorder id, until the call ends; mode and uploadToUrls go to the engine's recorder. The
	/// script goes on at once; the variable in 'var' gets the file name ("" when not recorded).
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("recordcall")]
	public class RecordCallAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var call = session.SipCall;
			call.AssertIsNotDisposed();

			double percentage = session.GetOptionalDoubleAttribute(e, "value") ?? 100;
			string fileName = "";
			if (CallXmlSession.GetRandomDouble() * 100 < percentage)
			{
				fileName = InprocessPoint.GetDebugMediaFileNamePrefix(call.CallerId.User, call.CalledId.User, call.SipCallId, call.SSK) +
					"_" + (session.GetOptionalAttribute(e, "recorderId") ?? "rec") + ".wav";
				var recorderDescription = new RecorderDescription(fileName)
				{
					Mode = session.GetOptionalAttribute(e, "mode"),
					UploadToUrls = session.GetOptionalAttribute(e, "uploadToUrls")
				};

				// The recorder is made on the call's own point (a context of one member gets no central
				// point to record on), so the call's contexts stay as they are.
				call.BeginGetProxyInprocessPoint(ar => Algorithms.BeginCreateRecordersOnSeparatePoint(call.SipCallId, call.SSK, null,
					call.EndGetProxyInprocessPoint(ar), recorderDescription, call, ar2 => call.Disposed += Algorithms.EndCreateRecordersOnSeparatePoint(ar2).StopAllRecorders));
			}

			var varName = session.GetOptionalAttribute(e, "var");
			if (varName != null)
			{
				session.SetVariable(varName, fileName);
			}

			op.completedSynchronously = true;
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
