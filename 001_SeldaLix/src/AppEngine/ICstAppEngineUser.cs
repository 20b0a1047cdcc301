using System;
using System.Globalization;

namespace SeldaLix.AppEngine
{
	/// <summary>
	/// The host of the engine (window or console): GUI resources, timers, messages, the save dialog and the firewall.
	/// </summary>
	public interface ICstAppEngineUser
	{
		void AddStaticResource(string key, object value);
		/// <summary>
		/// calls the action every interval on the GUI thread
		/// </summary>
		void CreateIdleGuiTimer(TimeSpan interval, Action action);
		void ShowMessageToUser(string message);
		/// <summary>
		/// false when the user cancels; the completion action, if any, runs after the file is written
		/// </summary>
		bool ShowSaveFileDialog(string fileExtension, out string filePath, out Action completionAction);
		string CsvDelimiter { get; }
		CultureInfo CsvCultureInfo { get; }
		void ConfigureFirewallIfNotConfigured();
	}
}
