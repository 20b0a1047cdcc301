using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP query_sm request. Used by SMPP client applications to query message state.
	/// </summary>
	public class QuerySm : SmppRequest<QuerySmResp>, ISourceAddress
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="QuerySm"/> class.
		/// </summary>
		public QuerySm()
			: this(new SmppHeader(CommandSet.QuerySm))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="QuerySm"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public QuerySm(SmppHeader header)
			: base(header)
		{
		}
        /// <summary>
        /// Id of the message whose state is queried.
        /// </summary>
        public string MessageId
        {
            get;
            set;
        }
        /// <summary>
        /// Address the queried message was sent from.
        /// </summary>
        public SmeAddress SourceAddress
        {
            get;
            set;
        }
        /// <summary>
        /// Returns query sm information in readable format.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Prints the header, source address and message id only.
            return string.Format("{0}, SourceAddr: {1}, MessageId: {2}", Header, SourceAddress, MessageId);
        }
    }
}
