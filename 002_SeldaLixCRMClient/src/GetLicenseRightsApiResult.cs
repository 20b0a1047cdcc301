/*
 * Extends the API result with the licensed resources, the licensee company name, and whether a
 * backup server answered.
 */
using System.Collections.Generic;

namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class GetLicenseRightsApiResult : ApiResult
		{
			public bool GotResponseFromBackupServer { get; set; }

			public List<LicensedResource> LicensedResources { get; set; }
			public string LicensedToCompanyName { get; set; }
		}
	}
}
