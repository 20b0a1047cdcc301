using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel.Lib;

namespace CYNOVIA.SIPTester
{
	/// <summary>
	/// A plain window that shows a text (read only).
	/// </summary>
	public static class TextDisplay
	{
		public static void Show(string title, string text)
		{
			var form = new Form { Text = title, Size = new Size(700, 500) };
			form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = text });
			form.ShowDialog();
		}
	}

	/// <summary>
	/// The descriptions of an enum's names (the settings) from the product's help data
	/// (HtmlDocParser.SettingsItemsDocs); a name without a description is listed alone.
	/// </summary>
	public static class XmlDocumentationRetriever
	{
		public static string GetEnumSummaryDescriptions(Type enumType)
		{
			var docs = ReadDocs(() => HtmlDocParser.SettingsItemsDocs.ToDictionary(x => x.Key, x => x.Value.Description));
			return string.Join(Environment.NewLine, Enum.GetNames(enumType).Select(n => docs.ContainsKey(n) ? n + " - " + docs[n] : n));
		}

		/// <summary>
		/// The help data is a resource that this build may lack (it is read through WPF, absent under
		/// Mono): then there are no descriptions.
		/// </summary>
		internal static Dictionary<string, string> ReadDocs(Func<Dictionary<string, string>> read)
		{
			try
			{
				return read();
			}
			catch (Exception)
			{
				return new Dictionary<string, string>();
			}
		}
	}

	/// <summary>
	/// The CallXML tags the engine knows (CallXmlActions.ActionsByTag), each with its description from
	/// the help data (HtmlDocParser.CallXmlDocs) where there is one.
	/// </summary>
	public class CallXmlActionsDisplay : Form
	{
		public CallXmlActionsDisplay()
		{
			CallXmlActions.Initialize();
			var docs = XmlDocumentationRetriever.ReadDocs(() => HtmlDocParser.CallXmlDocs.ToDictionary(x => x.Key, x => x.Value.Description));
			Text = "CallXML tags";
			Size = new Size(700, 500);
			Controls.Add(new TextBox
			{
				Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
				Text = string.Join(Environment.NewLine, CallXmlActions.ActionsByTag.Keys.OrderBy(x => x).Select(t => docs.ContainsKey(t) ? "<" + t + "> - " + docs[t] : "<" + t + ">"))
			});
		}
	}

	/// <summary>
	/// Cleaner of the folders that its services name; the form's service names none, so nothing is
	/// cleaned.
	/// </summary>
	public class FolderCleaner : IDisposable
	{
		public interface IServiceObject
		{
		}

		class ServiceObject : IServiceObject
		{
		}

		public IServiceObject CreateService()
		{
			return new ServiceObject();
		}

		public void Dispose()
		{
		}
	}
}
