/*
 * A user's opinion on a product instance, with an optional score and dates, serialized as indented
 * JSON.
 */
using System;

namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class ProductOpinion
		{
			public int? Id { get; set; }
			public string InstanceId { get; set; }
			public string GenericUserId { get; set; }
			public DateTime DateCreatedUtc { get; set; }
			public DateTime? DateModifiedUtc { get; set; }
			public string Text { get; set; }
			public decimal? Score { get; set; }

			/// <summary>
			/// Null-valued properties are omitted, so an unset Id, Score or DateModifiedUtc is left
			/// out of the JSON instead of being sent as null.
			/// </summary>
			[JsonIgnore]
			private JsonSerializerSettings _jset = new JsonSerializerSettings {
				NullValueHandling = NullValueHandling.Ignore
			};

			public string ToJson ()
			{
				return JsonConvert.SerializeObject (this, Formatting.Indented, _jset);
			}
		}
	}
}
