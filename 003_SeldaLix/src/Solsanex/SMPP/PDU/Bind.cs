using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP bind request. Used by SMPP client applications when bind to SMSC server.
	/// </summary>
	public class Bind : SmppRequest<BindResp>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Bind"/> class.
		/// </summary>
		public Bind()
			: this(new SmppHeader(CommandSet.BindTransceiver))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Bind"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public Bind(SmppHeader header)
			: base(header)
		{
			// Default interface version byte sent with every bind unless the caller sets another
			// value before sending.
			InterfaceVersion = 0x34;
		}

		/// <summary>
		/// Version of the SMPP protocol supported by the ESME.
		/// </summary>
		public byte InterfaceVersion
		{
			get;
			set;
		}

		/// <summary>
		/// Identifies the ESME system requesting to bind as a transmitter with the SMSC.
		/// </summary>
		public string SystemId
		{
			get;
			set;
		}

		/// <summary>
		/// Password may be used by the SMSC to authenticate the identity of the binding ESME.
		/// </summary>
		public string Password
		{
			get;
			set;
		}

		/// <summary>
		///  Type of ESME system requesting bind as a transmitter with the SMSC.
		/// </summary>
		public string SystemType
		{
			get;
			set;
		}

		/// <summary>
		/// An address of the binding ESME.
		/// </summary>
		public SmeAddress EsmeAddress
		{
			get;
			set;
		}
	}
}
