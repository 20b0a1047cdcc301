/*
 * Describes one transfer direction as a queue length read live through a callback, plus request
 * and response counters. Total adds both counters and Reset clears both. Snapshot captures the
 * queue length, the total and each counter's own snapshot into a read-only
 * SmppTransferMetricsSnapshot.
 */
using Solsanex.SMPP.Metrics;
using System;

namespace Solsanex.SMPP.Metrics
{
	internal class SmppTransferMetrics : ISmppTransferMetrics
	{
		private readonly Func<long> _inQueueFunc;

		public long InQueue => _inQueueFunc.Invoke();

		public SmppRequestMetrics Requests { get; }
		public SmppMessageMetrics Responses { get; }

		public long Total => Requests.Total + Responses.Total;

		ISmppRequestMetrics ISmppTransferMetrics.Requests => Requests;

		ISmppMessageMetrics ISmppTransferMetrics.Responses => Responses;

		public SmppTransferMetrics(Func<long> inQueueFunc, SmppRequestMetrics requests, SmppMessageMetrics responses)
		{
			_inQueueFunc = inQueueFunc;
			Requests     = requests;
			Responses    = responses;
		}

		public override string ToString()
		{
			return $"Q:{InQueue}, REQ: {Requests}, RSP: {Responses}";
		}

		public void Reset()
		{
			Requests.Reset();
			Responses.Reset();
		}

		public ISmppTransferMetrics Snapshot()
		{
			// Requests.Snapshot binds to SmppRequestMetrics.Snapshot through the concrete property
			// type, so the copy keeps WaitingForResponse and ResponseTime. Total is read before
			// the child snapshots, so it can differ from their sum if messages arrive in between.
			return new SmppTransferMetricsSnapshot(InQueue, Total, Requests.Snapshot(), Responses.Snapshot());
		}
	}

	internal class SmppTransferMetricsSnapshot : ISmppTransferMetrics
	{
		public SmppTransferMetricsSnapshot(long inQueue, long total, ISmppRequestMetrics requests, ISmppMessageMetrics responses)
		{
			InQueue   = inQueue;
			Total     = total;
			Requests  = requests;
			Responses = responses;
		}

		public long InQueue { get; }
		public ISmppRequestMetrics Requests { get; }
		public ISmppMessageMetrics Responses { get; }
		public long Total { get; }

		public override string ToString()
		{
			return $"Q:{InQueue}, REQ: {Requests}, RSP: {Responses}";
		}

		public void Reset()
		{
			throw new System.NotSupportedException();
		}

		public ISmppTransferMetrics Snapshot()
		{
			throw new System.NotSupportedException();
		}
	}
}
