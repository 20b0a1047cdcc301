using System;
using System.IO;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// &lt;playaudio value="file.wav" repeat="1"/&gt; plays an audio file (relative to the script's
	/// folder) to the session's call and goes on when it has been played.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("playaudio")]
	public class PlayAudioAction : CallXmlAction
	{
		/// <summary>
		/// A file name as written in a script: relative names are in the folder of the current script.
		/// </summary>
		public static string GetFileName(string fileName, CallXmlSession session)
		{
			return Path.Combine(session.CurrentRootNodeCallXmlLocationLocalPath ?? StaticObjects.BaseDirectory, fileName.Trim());
		}

		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var call = session.SipCall;

			var playerDescription = new PlayerDescription()
			{
				FileNamesOrTtsText = GetFileName(session.GetAttribute(e, "value"), session),
				RepeatCount = session.GetOptionalInt32Attribute(e, "repeat") ?? 1
			};
			call.BeginPlayAnnouncement(playerDescription, exc =>
			{
				if (exc != null)
				{
					op.DoCallbackWithException(exc);
					return;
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
