using System;
using System.Threading;
using SeldaLix.CRM.Client.Models;

namespace SeldaLix.CRM.Client.Example
{
	public static class Program
	{
		const string ProductApiKey = "example-product";

		/// <summary>
		/// Usage: SeldaLix.CRM.Client.Example.exe BASE_URL (e.g. http://127.0.0.1:8780/, the CRM stand-in).
		/// Registers an instance, sends a log message and a feedback, reports an HTML status and asks for
		/// licence rights.
		/// </summary>
		public static int Main (string[] args)
		{
			if (args.Length != 1) {
				Console.WriteLine ("Usage: SeldaLix.CRM.Client.Example.exe BASE_URL   (e.g. http://127.0.0.1:8780/)");
				return 2;
			}
			CrmSettings.BaseUrl = args[0].TrimEnd ('/') + "/";
			var hardwareId = Environment.MachineName;

			var registered = AppInstance.Register (ProductApiKey, "user@example.invalid", "Example", "User", null
				, hardwareId, Environment.OSVersion.ToString (), "example-");
			Console.WriteLine ("Register: " + (registered.Succeeded ? "instance " + registered.ResultText : "failed: " + registered.ErrorText));
			if (!registered.Succeeded) {
				return 1;
			}
			var instanceId = registered.ResultText;

			Console.WriteLine ("Log message saved: " + Logger.Save ("Example started", instanceId));

			var feedback = Feedback.Give (new ProductOpinion {
				InstanceId = instanceId, DateCreatedUtc = DateTime.UtcNow, Text = "Works as described", Score = 5
			});
			Console.WriteLine ("Feedback: " + (feedback.Succeeded ? "given" : "failed: " + feedback.ErrorText));

			Console.WriteLine ("HTML status reported: "
				+ GenericHtmlStatus.Report ("<p>Example running</p>", SeverityLevel.Information, instanceId));

			GetLicenseRightsApiResult rights = null;
			var answered = new ManualResetEvent (false);
			AppInstance.GetLicenseRightsAsync (ProductApiKey, hardwareId, instanceId, r => {
				rights = r;
				answered.Set ();
			});
			if (!answered.WaitOne (TimeSpan.FromSeconds (30))) {
				Console.WriteLine ("Licence rights: no answer");
				return 1;
			}
			Console.WriteLine (rights.Succeeded
				? "Licence rights granted" + (rights.GotResponseFromBackupServer ? " (backup server)" : "")
				: "Licence rights refused: " + rights.ErrorText);
			return 0;
		}
	}
}
