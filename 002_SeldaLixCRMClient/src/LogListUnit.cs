/*
 * Batch of log messages for one instance and API key, serialized as indented JSON.
 */
using System.Collections.Generic;

namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class LogListUnit
		{
			public string ApiKey { get; set; }
			public string InstanceId { get; set; }
			public List<LogMessage> Logs { get; set; }

			/// <summary>
			/// Null properties are left out, so a null Logs list or ApiKey produces no key in the
			/// JSON.
			/// </summary>
			[JsonIgnore]
			private readonly JsonSerializerSettings _jset = new JsonSerializerSettings {
				NullValueHandling = NullValueHandling.Ignore
			};

			public string ToJson ()
			{
				return JsonConvert.SerializeObject (this, Formatting.Indented, _jset);
			}
		}
	}
}
