/*
 * Groups the transmit and receive transfer metrics of one client. Reset and Snapshot fan out to
 * both directions. The snapshot class holds the copied directions and rejects Reset and Snapshot
 * with NotSupportedException.
 */
using Solsanex.SMPP.Metrics;

namespace Solsanex.SMPP.Metrics
{
	internal class SmppClientMetrics : ISmppClientMetrics
	{
		public SmppTransferMetrics Sent { get; internal set; }
		public SmppTransferMetrics Received { get; internal set; }

		ISmppTransferMetrics ISmppClientMetrics.Sent => Sent;

		ISmppTransferMetrics ISmppClientMetrics.Received => Received;

		public SmppClientMetrics(SmppTransferMetrics sent, SmppTransferMetrics received)
		{
			Sent     = sent;
			Received = received;
		}

		public override string ToString()
		{
			return $"TX: {Sent}; RX: {Received}";
		}

		public void Reset()
		{
			Sent.Reset();
			Received.Reset();
		}

		public ISmppClientMetrics Snapshot()
		{
			// Each direction is copied by its own call, one after the other, so the two halves are
			// not captured at the same instant.
			return new SmppClientMetricsSnapshot(Sent.Snapshot(), Received.Snapshot());
		}
	}

	internal class SmppClientMetricsSnapshot : ISmppClientMetrics
	{
		public SmppClientMetricsSnapshot(ISmppTransferMetrics sent, ISmppTransferMetrics received)
		{
			Sent = sent;
			Received = received;
		}

		public void Reset()
		{
			throw new System.NotSupportedException();
		}

		public ISmppTransferMetrics Sent { get; }
		public ISmppTransferMetrics Received { get; }

		public override string ToString()
		{
			return $"TX: {Sent}; RX: {Received}";
		}

		public ISmppClientMetrics Snapshot()
		{
			throw new System.NotSupportedException();
		}
	}
}
