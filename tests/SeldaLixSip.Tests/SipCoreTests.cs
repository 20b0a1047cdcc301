using System;
using System.IO;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	public class SipCoreTests
	{
		[Fact]
		public void SipCallUri_ParsesAndCarriesCallParametersThroughToString ()
		{
			var uri = SipCallUri.ParseUri ("\"Bob\" <sips:123@gw.test:5070;transport=tcp;authUser=u1>");
			Assert.Equal ("Bob", uri.DisplayName);
			Assert.True (uri.IsSips);
			Assert.Equal ("123", uri.User);
			Assert.Equal ("gw.test", uri.Host);
			Assert.Equal (5070, uri.Port);
			Assert.Equal ("tcp", uri.Transport);
			Assert.Equal ("u1", uri.AuthUser);

			var withCredentials = new SipCallUri (SipCallUri.ParseUri ("555@127.0.0.1"), "user", "p;w@d");
			withCredentials.CallerId = "sip:100@127.0.0.1";
			withCredentials.ProxyPort = 5080;
			var back = SipCallUri.ParseUri (withCredentials.ToString ());
			Assert.Equal ("555", back.User);
			Assert.Null (back.Port);
			Assert.Equal ("p;w@d", back.AuthPassword);
			Assert.Equal ("sip:100@127.0.0.1", back.CallerId);
			Assert.Equal (5080, back.ProxyPort);

			var target = back.RemoveAuthParamsAndCallerId ();
			target.Route = "x";
			Assert.Equal ("sip:555@127.0.0.1;proxyPort=5080;route=x", target.ToString ());
			// the copy's changes do not reach the uri it came from
			Assert.Equal ("user", back.AuthUser);
			Assert.Null (back.Route);
		}

		[Fact]
		public void MediaDirection_OppositeSwapsSendAndReceive ()
		{
			Assert.Equal (MediaDirection.ReceiveOnly, MediaDirectionProcedures.GetOppositeDirection (MediaDirection.SendOnly));
			Assert.Equal (MediaDirection.Both, MediaDirectionProcedures.GetOppositeDirection (MediaDirection.Both));
			Assert.Equal (MediaDirection.None, MediaDirectionProcedures.GetOppositeDirection (MediaDirection.None));
		}

		[Fact]
		public void EventsCounter_ReportsTheLastClosedSecond ()
		{
			var c = new EventsCounter ();
			for (int i = 0; i < 5; i++)
				c.OnEventOccured ();
			c.OnTimePassed (TimeSpan.FromMilliseconds (600));
			Assert.Equal (0, c.EventsCountPerSecond1s);
			c.OnTimePassed (TimeSpan.FromMilliseconds (500));
			Assert.Equal (5, c.EventsCountPerSecond1s);
			c.OnEventOccured ();
			c.OnTimePassed (TimeSpan.FromSeconds (3));
			Assert.Equal (0, c.EventsCountPerSecond1s);
			Assert.Equal (6, c.TotalCount);
		}

		[Fact]
		public void PayloadTypeConverter_ReadsCodecNames ()
		{
			Assert.Equal (PayloadType.Unknown, PayloadTypeConverter.StringToPayloadType (null));
			Assert.Equal (PayloadType.G711A, PayloadTypeConverter.StringToPayloadType ("g711a"));
			Assert.Equal (PayloadType.G729, PayloadTypeConverter.StringToPayloadType ("18"));
			Assert.Throws<ArgumentException> (() => PayloadTypeConverter.StringToPayloadType ("opus"));
		}

		[Fact]
		public void FileCache_ReusesTheDocumentUntilTheFileChanges ()
		{
			string file = Path.Combine (Path.GetTempPath (), "filecache-" + Guid.NewGuid ().ToString ("N") + ".xml");
			try {
				File.WriteAllText (file, "<callxml><a/></callxml>");
				var cache = new FileCache ();
				var first = cache.ReadXmlFileSyncOrGetCachedImmediately (file, null);
				Assert.Same (first, cache.ReadXmlFileSyncOrGetCachedImmediately (file, null));
				Assert.NotSame (first, cache.ReadXmlFileSyncOrGetCachedImmediately (file, "false"));
				File.WriteAllText (file, "<callxml><b/></callxml>");
				File.SetLastWriteTimeUtc (file, DateTime.UtcNow.AddMinutes (1));
				Assert.Equal ("b", ((System.Xml.Linq.XElement)cache.ReadXmlFileSyncOrGetCachedImmediately (file, null).Root.FirstNode).Name.LocalName);
			} finally {
				File.Delete (file);
			}
		}
	}
}
