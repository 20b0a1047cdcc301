using System;

namespace Solsanex.SMPP.Multimedia
{
	/// <summary>
	/// MM7 Notify
	/// </summary>
	public class MMSNotification : MMSMessage
	{
		/// <summary>
		/// May be used to correlate notification responses with notification requests
		/// </summary>
		public string TransactionId { get; set; }

		/// <summary>
		/// Originator originator number
		/// </summary>
		public string From { get; set; }

		/// <summary>
		/// Originator MM subject
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// The estimated size of the MM
		/// </summary>
		public int MessageSize { get; set; }

		/// <summary>
		/// Indicates whether delivery report must be sent
		/// </summary>
		public bool? DeliveryReport { get; set; }

		/// <summary>
		/// Gets or sets the message class.
		/// </summary>
		/// <value>
		/// The message class.
		/// </value>
		public MMSMessageClass MessageClass { get; set; }

		/// <summary>
		/// Gets or sets the expiry.
		/// </summary>
		/// <value>
		/// The expiry.
		/// </value>
		public TimeSpan Expiry { get; set; }

		/// <summary>
		/// Gets or sets the content location.
		/// </summary>
		/// <value>
		/// The content location.
		/// </value>
		public string ContentLocation { get; set; }

		/// <summary>Gets or sets the reply charging.</summary>
		/// <value>The reply charging.</value>
		/// <exception cref="System.NotImplementedException">Not implemented.</exception>
		public ReplyCharging ReplyCharging
		{
			get { throw new NotImplementedException(); }
			set { throw new NotImplementedException(); }
		}
	}

	/// <summary>
	/// Reply charging description
	/// </summary>
	public class ReplyCharging
	{
		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>
		/// The type.
		/// </value>
		public ReplyChargingTypes Type { get; set; }

		/// <summary>
		/// Gets or sets the ID.
		/// </summary>
		/// <value>
		/// The ID.
		/// </value>
		public string ID { get; set; }

		/// <summary>
		/// Gets or sets the size.
		/// </summary>
		/// <value>
		/// The size.
		/// </value>
		public string Size { get; set; }

		/// <summary>
		/// Gets or sets the deadline.
		/// </summary>
		/// <value>
		/// The deadline.
		/// </value>
		public TimeSpan Deadline { get; set; }
	}
}
