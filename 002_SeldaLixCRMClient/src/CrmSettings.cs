namespace SeldaLix.CRM.Client
{
	/// <summary>
	/// Where the fixed hosts of the CRM, licence and backup servers are reached. Unset, each
	/// request goes to the host written in the code; set (e.g. "http://127.0.0.1:8780/", ending in
	/// '/'), every request goes to this base URL instead, keeping its path and query.
	/// </summary>
	public static class CrmSettings
	{
		public static string BaseUrl { get; set; }

		internal static string Url (string fixedUrl)
		{
			return BaseUrl == null ? fixedUrl : BaseUrl + fixedUrl.Substring (fixedUrl.IndexOf ('/', "https://".Length) + 1);
		}
	}
}
