namespace SeldaLix.CCP
{
	/// <summary>
	/// Byte 0 of a CCP packet; a response is its request's value with ResponseIndicatorBit set.
	/// </summary>
	public enum PacketTypes : byte
	{
		CcpHelloRequest = 1,
		CcpHelloResponse = CcpHelloRequest | ResponseIndicatorBit,
		CcpPing = 2,
		CcpPong = CcpPing | ResponseIndicatorBit,
		CcpByeRequest = 3,
		CcpByeResponse = CcpByeRequest | ResponseIndicatorBit,
		CcpRawMeasurementReport = 4,
		CcpRawMeasurementReportAck = CcpRawMeasurementReport | ResponseIndicatorBit,

		ResponseIndicatorBit = 0x80,
	}

	public enum CcpProductType : byte
	{
		CST = 1,
	}

	public enum CcpServerResponseCode : byte
	{
		OK_continueWithThisServer = 0,
		UseAnotherServer = 1,
	}
}
