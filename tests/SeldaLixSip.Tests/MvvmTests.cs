using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SeldaLix.SIP.MvvmLevel;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	public class MvvmTests
	{
		[Fact]
		public void UacRegistrationsCsv_ReadsHeaderNamedOrPositionalColumns ()
		{
			var list = new ObservableCollection<UacRegistration> ();
			UacRegistration.LoadFromCsvLines (new[] {
				"UserName,RegistrarAddress,Password,Enable",
				"101,127.0.0.1:5070;transport=tcp,secret,false",
				"",
			}, list);
			UacRegistration.LoadFromCsvLines (new[] { "sip:127.0.0.1,102,auth102,pw" }, list);

			Assert.Equal (2, list.Count);
			var r = list[0].RegistrationInfo;
			Assert.Equal ("101", r.User);
			Assert.Equal ("secret", r.Password);
			Assert.False (r.Enable);
			Assert.Equal ("127.0.0.1", r.ServerUri.Host);
			Assert.Equal (5070, r.ServerUri.Port);
			Assert.Equal ("tcp", r.ServerUri.Transport);
			var r2 = list[1].RegistrationInfo;
			Assert.Equal ("102", r2.User);
			Assert.Equal ("auth102", r2.AuthUser);
			Assert.Equal (5060, r2.ServerUri.Port);
			Assert.True (r2.Enable);
		}

		[Fact]
		public void CsvCdr_FilesOfTheDaysInRangeAndDateTimeRoundTrip ()
		{
			string dir = Path.Combine (Path.GetTempPath (), "cdr-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (dir);
			try {
				foreach (var name in new[] { "2026_01_01.csv", "2026_01_02.csv", "2026_01_04.csv", "notes.csv" })
					File.WriteAllText (Path.Combine (dir, name), "");
				var files = CdrViewModel.EnumerateCsvCdrFiles (new DateTime (2026, 1, 2, 13, 0, 0), new DateTime (2026, 1, 4), true, dir)
					.Select (Path.GetFileName).ToArray ();
				Assert.Equal (new[] { "2026_01_04.csv", "2026_01_02.csv" }, files);
				Assert.Empty (CdrViewModel.EnumerateCsvCdrFiles (DateTime.MinValue, DateTime.MaxValue, false, Path.Combine (dir, "none")));

				var t = new DateTime (2026, 1, 2, 3, 4, 5, 678);
				Assert.Equal ("2026-01-02 03:04:05.678", CdrViewModel.CdrFieldToCsvString (t));
				Assert.Equal (t, CdrViewModel.ParseDateTime (CdrViewModel.CdrFieldToCsvString (t)));
			} finally {
				Directory.Delete (dir, true);
			}
		}
	}
}
