// Stand-in for the vendor's CRM / licence web API: the console start of CrmServer (see CrmServer.cs).
using System;
using System.Threading;

namespace SeldaLix.Stubs.CrmServer
{
	public static class Program
	{
		/// <summary>
		/// Usage: CrmServer.exe [port] (default 8780). Serves on http://127.0.0.1:port/ until killed.
		/// </summary>
		public static void Main (string[] args)
		{
			using (var server = new CrmServer (args.Length > 0 ? int.Parse (args[0]) : 8780)) {
				server.Trace = Console.WriteLine;
				Console.WriteLine ("CRM stand-in listening on " + server.BaseUrl);
				Thread.Sleep (Timeout.Infinite);
			}
		}
	}
}
