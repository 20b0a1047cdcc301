using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;
using System;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="Bind"/> PDU received from SMSC server
	/// </summary>
	public class BindResp : SmppResponse<Bind>, IOptionalParameters
	{
		/// <summary>
		/// Indiccates SMSC system id
		/// </summary>
		public string SystemId
		{
			get;
			set;
		}

        /// <summary>
        /// Method for continue older version used "? ChangeSystemId(string) => SystemId(string)" 
        /// </summary>
        /// <param name="systemId"></param>
        public void ChangeSystemId(string systemId)
		{
			// Null is accepted and clears the id; a 16-character id throws. The SystemId setter
			// itself does no length check.
			if (systemId != null && systemId.Length > 15) // max length 15 accoding to docs
				throw new ArgumentOutOfRangeException("systemId", "Length too long");

			SystemId = systemId;
		}

        /// <summary>
        /// A collection of the optional SMPP parameters encapsulated within the Tag | Length | Value format.
        /// </summary>
        public TLVCollection Parameters
		{
			get;
			internal set;
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public BindResp(Bind request)
			: this(new SmppHeader(SmppRequest.GetResponseCommand(request.Header.Command), CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BindResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public BindResp(SmppHeader header)
			: base(header)
		{
			// Created per response from Client, so Parameters is non-null unless the internal
			// setter replaces it.
			Parameters = new TLVCollection(Client);
		}

		/// <summary>
		/// Outputs the current value of  class of objects
		/// </summary>
		/// <returns>System.String that represents the current object</returns>
		public override string ToString()
		{
			// Only the header and system id are printed; optional parameters are left out.
			return string.Format("{0}, SystemId: {1}", this.Header, this.SystemId);
		}
	}
}
