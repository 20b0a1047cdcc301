/*
 * Wraps one queued outgoing byte segment with a pre-send callback, a completion source later
 * resolved with the send timestamp, and a flag marking it copied into a batch.
 */
using System;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Common
{
	internal class SendChunk
	{
		private readonly Action _beforeSend;

		public ArraySegment<byte> Data { get; }

		public TaskCompletionSource<long> TaskCompletion { get; }

		public bool Written { get; set; }

		public SendChunk(ArraySegment<byte> data, Action beforeSend)
		{
			_beforeSend = beforeSend;
			Data = data;
			TaskCompletion = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
			Written = false;
		}

		internal void OnBeforeSend()
		{
			_beforeSend?.Invoke();
		}
	}
}
