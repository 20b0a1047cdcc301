using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// StaticObjects is program-wide state: its tests share one class so they run one at a time.
	/// </summary>
	[Collection ("StaticObjects")]
	public class SettingsTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-settings-" + Guid.NewGuid ().ToString ("N"));

		public SettingsTests ()
		{
			Directory.CreateDirectory (_dir);
		}

		public void Dispose ()
		{
			StaticObjects.Dispose ();
			Directory.Delete (_dir, true);
		}

		string Initialize (string xml, params string[] names)
		{
			string path = Path.Combine (_dir, names[0]);
			if (xml != null)
				File.WriteAllText (path, xml);
			StaticObjects.Initialize (Array.ConvertAll (names, n => Path.Combine (_dir, n)), "test");
			return path;
		}

		[Fact]
		public void Load_ReadsValuesByName_AndMissingOrEmptyGiveDefaults ()
		{
			Initialize ("<settings><LocalSIPPort>5070</LocalSIPPort><CsvDelimiter></CsvDelimiter>" +
				"<FirewallSipPotentialAttackInactivityTimeoutH>1,5</FirewallSipPotentialAttackInactivityTimeoutH></settings>", "a.xml");

			Assert.Equal (5070, StaticObjects.GetSettingsIntValue (SettingsNames.LocalSIPPort, 5060));
			Assert.Equal (5070, StaticObjects.DefaultSettings.GetInt32SettingsValue (SettingsNames.LocalSIPPort, 5060));
			Assert.Equal (30000, StaticObjects.GetSettingsIntValue (SettingsNames.SipThreadMaxQueueCountToRejectNewCall, 30000));
			Assert.Null (StaticObjects.GetSettingsIntValueNullable (SettingsNames.MailSenderServerPort));
			Assert.Equal (1.5, StaticObjects.GetSettingsDoubleValueNullable (SettingsNames.FirewallSipPotentialAttackInactivityTimeoutH));
			Assert.Equal ("", StaticObjects.GetSettingsStringValue (SettingsNames.CsvDelimiter, ";"));
			Assert.Equal (";", StaticObjects.GetSettingsStringValue_NonEmpty (SettingsNames.CsvDelimiter, ";"));
			Assert.Throws<ApplicationException> (() => StaticObjects.GetRequiredSettingsStringValue (SettingsNames.MailSenderServer));
		}

		[Fact]
		public void Initialize_ReadsTheFirstFileThatExists_ElseStartsEmptyAndSavesToTheFirstName ()
		{
			File.WriteAllText (Path.Combine (_dir, "old.xml"), "<settings><GoipRcsPort>7151</GoipRcsPort></settings>");
			Initialize (null, "new.xml", "old.xml");
			Assert.Equal (7151, StaticObjects.GetSettingsIntValue (SettingsNames.GoipRcsPort, 7150));

			string path = Initialize (null, "none.xml", "none2.xml");
			Assert.Equal (7150, StaticObjects.GetSettingsIntValue (SettingsNames.GoipRcsPort, 7150));
			StaticObjects.SetSettingsValueAndSaveAndAply (SettingsNames.GoipRcsPort, "7152");
			Assert.Equal ("7152", XDocument.Load (path).Root.Element ("GoipRcsPort").Value);
		}

		[Fact]
		public void SetAndSave_SurvivesReload_AndKeepsOtherElements ()
		{
			string path = Initialize ("<settings><suppliers><supplier id='s1'/></suppliers></settings>", "b.xml");
			StaticObjects.SetSettingsValueAndSaveAndAply (SettingsNames.MaxDisplayedCdrCallsCount, "77");

			Initialize (null, "b.xml");
			Assert.Equal (77, StaticObjects.GetSettingsIntValue (SettingsNames.MaxDisplayedCdrCallsCount, 35));
			Assert.NotNull (XDocument.Load (path).Root.Element ("suppliers").Element ("supplier"));
		}

		class Module : ISettingsModule
		{
			public string Value;

			public void Load (XDocument settings)
			{
				Value = (string)settings.Root.Element ("module");
			}

			public void Save (XDocument settings, bool invokedOnTimer)
			{
				var old = settings.Root.Element ("module");
				if (old != null)
					XmlHelper.RemoveWithNextWhitespace (old);
				settings.Root.Add (new XElement ("module", Value));
			}
		}

		[Fact]
		public void SettingsModule_IsLoadedOnRegister_AndSavesIntoTheSameFile ()
		{
			string path = Initialize ("<settings>\n  <module>v1</module>\n  <LocalSIPPort>5080</LocalSIPPort>\n</settings>", "c.xml");
			var m = new Module ();
			StaticObjects.RegisterSettingsModule (m);
			Assert.Equal ("v1", m.Value);

			m.Value = "v2";
			StaticObjects.InvokeSaveSettingsModule (m);
			var doc = XDocument.Load (path);
			Assert.Equal ("v2", (string)doc.Root.Element ("module"));
			Assert.Equal ("5080", (string)doc.Root.Element ("LocalSIPPort"));

			m.Value = null;
			Initialize (null, "c.xml");
			Assert.Equal ("v2", m.Value);
		}

		[Fact]
		public void UasCredentials_IsFoundAsTheElementOfItsName ()
		{
			Initialize ("<settings><UasCredentials><credential user='300'/></UasCredentials></settings>", "d.xml");
			var e = StaticObjects.GetSettingsElement (StaticObjects.XmlSettingsDocument_readonly, SettingsNames.UasCredentials.ToString (), false);
			Assert.Equal ("300", (string)e.Element ("credential").Attribute ("user"));
			Assert.Null (StaticObjects.GetSettingsElement (StaticObjects.XmlSettingsDocument_readonly, SettingsNames.LicenseKey.ToString (), false));
		}

		[Fact]
		public void StoredPasswords_RoundTrip_AndAreNotStoredInPlainText ()
		{
			string stored = StaticObjects.EncryptDemoEventMessage ("sécret pass");
			Assert.DoesNotContain ("pass", stored);
			Assert.Equal ("sécret pass", StaticObjects.DecryptDemoEventMessage (stored));
			Assert.Equal ("p2", StaticObjects.Decrypt2 (StaticObjects.EncryptDemoEventMessage2 ("p2")));
			Assert.Null (StaticObjects.EncryptDemoEventMessage (null));
			Assert.Equal ("", StaticObjects.DecryptDemoEventMessage (""));
		}

		[Fact]
		public void SendDemoEvent_PostsOnlyWhenACollectorUrlIsSet ()
		{
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			try {
				Initialize ("<settings/>", "e.xml");
				StaticObjects.SendDemoEvent ("first", "x");
				StaticObjects.SetSettingsValueAndSaveAndAply (SettingsNames.DemoEventsCollectorUrl,
					"http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
				StaticObjects.SendDemoEvent ("second", "y");

				var accept = listener.AcceptTcpClientAsync ();
				Assert.True (accept.Wait (10000));
				using (var client = accept.Result) {
					var stream = client.GetStream ();
					var request = new StringBuilder ();
					var buffer = new byte[4096];
					stream.ReadTimeout = 10000;
					while (!request.ToString ().Contains ("data=")) {
						int n = stream.Read (buffer, 0, buffer.Length);
						if (n == 0)
							break;
						request.Append (Encoding.ASCII.GetString (buffer, 0, n));
					}
					Assert.Contains ("type=second", request.ToString ());
				}
			} finally {
				listener.Stop ();
			}
		}
	}
}
