using Solsanex.SMPP.Common;
using System;
using System.Globalization;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="QuerySm"/> PDU received from SMSC server
	/// </summary>
	public class QuerySmResp : SmppResponse<QuerySm>
	{
        /// <summary>
        /// MessageId of message
        /// </summary>
        public string MessageId
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a string representation of the SMSC timestamp at which the queried message reached a final state
        /// </summary>
        public string FinalDateString
        {
            get;
            set;
        }

        /// <summary>
        /// Returns final state date as DateTime
        /// </summary>
        public DateTime FinalDate
        {
            get
            {
                var date = DateTime.MinValue;
                // Null or empty gives DateTime.MinValue instead of throwing.
                if (!string.IsNullOrEmpty(FinalDateString))
                {
                    try
                    {
                        // Expects exactly twelve digits, two per year, month, day, hour, minute
                        // and second; surrounding whitespace is allowed.
                        date = DateTime.ParseExact(FinalDateString, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                    }
                    catch
                    {
                        // A longer value is cut to its first 12 characters and parsed again; a
                        // shorter one throws ArgumentOutOfRangeException from Substring, and a
                        // second format error propagates.
                        date = DateTime.ParseExact(FinalDateString.Substring(0, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                    }
                }

                // Parsing runs on every read; the result is not cached.
                return date;
            }
        }

        /// <summary>
        /// Returns message state
        /// </summary>
        public MessageState MessageState
        {
            get;
            set;
        }

        /// <summary>
        /// Network specific error code
        /// </summary>
        public uint ErrorCode
        {
            get;
            set;
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="QuerySmResp"/> class.
		/// </summary>
		public QuerySmResp()
			: this(new SmppHeader(CommandSet.QuerySmResp))
		{
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public QuerySmResp(QuerySm request)
			: this(new SmppHeader(CommandSet.QuerySmResp, CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="QuerySmResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public QuerySmResp(SmppHeader header)
			: base(header)
		{
		}
	}
}
