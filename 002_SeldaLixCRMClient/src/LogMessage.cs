/*
 * Single log entry serialized as indented JSON.
 */
using System;

namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class LogMessage
		{
			public string Message { get; set; }
			public SeverityLevel MessageType { get; set; }
			/// <summary>
			/// Defaults to the object's UTC creation time, not the time it is sent.
			/// </summary>
			public DateTime TimeMark { get; set; } = DateTime.UtcNow;

			public string InstanceId { get; set; }

			public string ToJson ()
			{
				return JsonConvert.SerializeObject (this, Formatting.Indented);
			}
		}
	}
}
