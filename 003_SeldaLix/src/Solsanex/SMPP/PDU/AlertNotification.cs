using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Содержит данные сообщения для ESME доступности в сети MS
	/// </summary>
	public class AlertNotification : SmppRequest
	{

		/// <summary>
		/// 
		/// </summary>
		public AlertNotification()
			: this(new SmppHeader(CommandSet.AlertNotification))
		{
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="header">SMPP PDU Header</param>
		public AlertNotification(SmppHeader header)
			: base(header)
		{
			// Built in the constructor and exposed getter-only, so Optional is never null and
			// cannot be swapped for another collection.
			Optional = new TLVCollection(Client?.EncodingMapper);
		}

		/// <summary>
		/// SME adress
		/// </summary>
		public SmeAddress SourceAddress
		{
			get;
			set;
		}

		/// <summary>
		/// An SME address to whom an operation relates.
		/// </summary>
		public SmeAddress EsmeAddress
		{
			get;
			set;
		}

		/// <summary>
		/// A collection of the optional SMPP parameters encapsulated within the Tag | Length | Value format.
		/// </summary>
		public TLVCollection Optional
		{
			get;
		}
	}
}
