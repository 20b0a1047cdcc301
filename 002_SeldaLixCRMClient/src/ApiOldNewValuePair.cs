/*
 * Holds one change as a pair of strings: the old value and the new value.
 */
namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class ApiOldNewValuePair
		{
			public string OldValue { get; set; }
			public string NewValue { get; set; }
		}
	}
}
