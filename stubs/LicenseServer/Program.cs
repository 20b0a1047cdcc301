// Runs the licence activation stand-in alone: mono LicenseServer.exe [port]
using System;

namespace SeldaLix.Stubs.LicenseServer
{
	static class Program
	{
		static void Main (string [] args)
		{
			using (var s = new LicenseServer (args.Length > 0 ? int.Parse (args [0]) : 0)) {
				Console.WriteLine ("licence server stand-in (always refuses) at " + s.BaseUrl);
				Console.ReadLine ();
			}
		}
	}
}
