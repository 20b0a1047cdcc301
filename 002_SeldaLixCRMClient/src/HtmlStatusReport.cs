/*
 * JSON body for HTML status reports, serialized indented with the serializer's default settings,
 * so null properties are written too.
 */
namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class HtmlStatusReport
		{
			public string HtmlBody { get; set; }
			public string InstanceId { get; set; }
			public SeverityLevel SeverityLevel { get; set; }

			public string ToJson ()
			{
				return JsonConvert.SerializeObject (this, Formatting.Indented);
			}
		}
	}
}
