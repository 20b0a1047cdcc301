namespace SeldaLix.CRM.Client.Models
{
	/// <summary>
	/// Severity of a log message or an HTML status; sent as its number in the JSON.
	/// </summary>
	public enum SeverityLevel
	{
		Information = 0,
		Warning = 1,
		Error = 2
	}

	/// <summary>
	/// The user's data that Modify sends as the UserData parameter.
	/// </summary>
	public class ApiProductUserData
	{
		public string Email { get; set; }
		public string CompanyKey { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
	}

	/// <summary>
	/// The names of the parameters that AppInstance.Modify may change.
	/// </summary>
	public enum SoftwareProductInstanceModifiableOptions
	{
		UserData,
		Company,
		Environment,
		HardwareId
	}
}
