using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// GenericNack may be returned in response to any other type of the informative SMPP requests.
	/// </summary>
	public class GenericNack : SmppResponse
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="GenericNack"/> class.
		/// </summary>
		public GenericNack()
			: this(new SmppHeader(CommandSet.GenericNack))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GenericNack"/> class.
		/// </summary>
		/// <param name="status">Status of the response</param>
		/// <param name="sequence">Sequence number of the response</param>
		public GenericNack(CommandStatus status, uint sequence)
			: this(new SmppHeader(CommandSet.GenericNack, status, sequence))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GenericNack"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public GenericNack(SmppHeader header)
			: base(header)
		{
		}
	}
}
