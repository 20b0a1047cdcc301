using System;

namespace Solsanex.SMPP.Multimedia
{
	/// <summary>
	/// Multimedia Message Service Delivery Report
	/// </summary>
	public class MMSDelivery : MMSMessage
	{
		/// <summary>
		/// Gets or sets the original MM7Submit.REQ to which this delivery report relates
		/// </summary>
		public string MessageId { get; set; }
		/// <summary>
		/// Gets or sets the A number or address of a mobile terminal, email address etc., to which the MM was delivered.
		/// </summary>
		public string To { get; set; }
		/// <summary>
		/// Gets or sets the Time when the MESSAGE was reported to be received by the addressee.
		/// </summary>
		public DateTime Date { get; set; }
		/// <summary>
		/// Gets or sets the Delivery status.
		/// </summary>
		public MMSStatus Status { get; set; }
	}
}
