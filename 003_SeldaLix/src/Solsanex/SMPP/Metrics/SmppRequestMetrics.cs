/*
 * Extends message counting for requests with a response-time record and a pending count pulled
 * from a callback supplied by the owner. WaitingForResponse is read live on each access, and
 * Snapshot copies it at that moment.
 */
using System;

namespace Solsanex.SMPP.Metrics
{
	internal class SmppRequestMetrics : SmppMessageMetrics, ISmppRequestMetrics
	{
		private readonly Func<long> _incompleteReqFunc;
		private readonly ElapsedTimeMetrics _responseTime;

		public SmppRequestMetrics(Func<long> incompleteReqFunc)
		{
			_incompleteReqFunc = incompleteReqFunc;
			_responseTime      = new ElapsedTimeMetrics();
		}

		public long WaitingForResponse => _incompleteReqFunc.Invoke();

		public IElapsedTimeMetrics ResponseTime => _responseTime;

		internal void SetResponseTime(long rawTicks)
		{
			_responseTime.SetElapsedTime(rawTicks);
		}

		public override void Reset()
		{
			// Clears the counters and the response times together, so averages never mix periods.
			base.Reset();
			_responseTime.Reset();
		}

		/// <summary>
		/// Declared with new, so calling Snapshot through a SmppMessageMetrics reference returns
		/// only the base fields, without the response data.
		/// </summary>
		public new ISmppRequestMetrics Snapshot()
		{
			return new SmppRequestMetricsSnapshot(Total, PerSecond, AvgPerSecond, WaitingForResponse, ResponseTime.Snapshot());
		}
	}

	internal class SmppRequestMetricsSnapshot : SmppMessageMetricsSnapshot, ISmppRequestMetrics
	{
		public long WaitingForResponse { get; }
		public IElapsedTimeMetrics ResponseTime { get; }

		public new ISmppRequestMetrics Snapshot()
		{
			throw new System.NotSupportedException();
		}

		public SmppRequestMetricsSnapshot(long total, double perSecond, double avgPerSecond, long waitingForResponse, IElapsedTimeMetrics responseTime) : base(total, perSecond, avgPerSecond)
		{
			WaitingForResponse = waitingForResponse;
			ResponseTime = responseTime;
		}
	}
}
