using System;

namespace NewtonsoftInternal.Json
{
	/// <summary>
	/// The internal copy's entry points, handed on to the served Newtonsoft.Json package.
	/// </summary>
	public static class JsonConvert
	{
		public static string SerializeObject (object value, Formatting formatting)
		{
			return SerializeObject (value, formatting, null);
		}

		public static string SerializeObject (object value, Formatting formatting, JsonSerializerSettings settings)
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject (value, (Newtonsoft.Json.Formatting)formatting, settings?.ToPackageSettings ());
		}

		public static T DeserializeObject<T> (string value)
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T> (value);
		}
	}

	public class JsonSerializerSettings
	{
		public NullValueHandling NullValueHandling { get; set; }

		internal Newtonsoft.Json.JsonSerializerSettings ToPackageSettings ()
		{
			return new Newtonsoft.Json.JsonSerializerSettings {
				NullValueHandling = (Newtonsoft.Json.NullValueHandling)NullValueHandling
			};
		}
	}

	/// <summary>
	/// Marks a member that is left out of the JSON (the members it marks are private fields, which are never written).
	/// </summary>
	[AttributeUsage (AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class JsonIgnoreAttribute : Attribute
	{
	}
}

namespace NewtonsoftInternal.Json.Converters
{
	internal interface IXmlNode
	{
	}
}
