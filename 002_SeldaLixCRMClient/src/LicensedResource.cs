/*
 * One licensed resource from the server; every field, including the allowed count, is kept as a
 * string.
 */
namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class LicensedResource
		{
			public string ResourceShortName { get; set; }
			public string ResourceAllowedCount { get; set; }
			public string ActualUpToDate { get; set; }
			public string RightsSource { get; set; }
		}
	}
}
