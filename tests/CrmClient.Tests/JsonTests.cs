using SeldaLix.CRM.Client.Models;
using Xunit;

namespace SeldaLix.Tests.CrmClient
{
	public class JsonTests
	{
		[Fact]
		public void LogListUnit_LeavesNullLogsOut ()
		{
			var json = new LogListUnit { ApiKey = "k", InstanceId = "i" }.ToJson ();
			Assert.Contains ("\"ApiKey\": \"k\"", json);
			Assert.DoesNotContain ("Logs", json);
			Assert.DoesNotContain ("_jset", json);
		}
	}
}
