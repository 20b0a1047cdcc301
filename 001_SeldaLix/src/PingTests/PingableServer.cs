using System.Net;

namespace SeldaLix.PingTests
{
	/// <summary>
	/// A server to ping (by name or address) with its counters; the counters are fields so that the ping
	/// threads can update them with Interlocked.
	/// </summary>
	public class PingableServer
	{
		public string DomainName { get; set; }
		public IPAddress IPAddress { get; set; }
		public int RequestsCount;
		public int SuccessfulResponsesCount;
		public long RttSumMs;

		public float SuccessRate => RequestsCount == 0 ? 0 : (float)SuccessfulResponsesCount / RequestsCount;
		public double RttAverageMs => SuccessfulResponsesCount == 0 ? double.MaxValue : (double)RttSumMs / SuccessfulResponsesCount;
	}
}
