using System;
using System.Windows.Forms;
using SeldaLix;

namespace CYNOVIA.SIPTester
{
	/// <summary>
	/// Starts the tester window (under Mono without a desktop: xvfb-run -a mono SeldaLix.SIPTester.exe).
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// The window's settings beside the exe (LocalSIPPort, the CallXML file names, ...).
		/// </summary>
		public static readonly string[] SettingsFileNames = { "mc.siptester.settings.xml" };

		[STAThread]
		public static void Main()
		{
			// The form reads its SIP port from the settings before it creates the engine.
			StaticObjects.Initialize(SettingsFileNames, "SipTester");
			Application.Run(new TesterForm());
		}
	}
}
