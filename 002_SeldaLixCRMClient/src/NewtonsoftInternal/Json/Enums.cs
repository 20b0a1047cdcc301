/*
 * Declares the option enums and small interfaces of the bundled JSON serializer. The model classes
 * use two of them directly: Formatting.Indented for readable output and NullValueHandling.Ignore
 * to drop null properties. The explicit numeric values fix each member's underlying number.
 */
using System;

namespace NewtonsoftInternal.Json
{
	public enum ConstructorHandling
	{
		Default = 0,
		AllowNonPublicDefaultConstructor = 1
	}

	public enum DateFormatHandling
	{
		IsoDateFormat = 0,
		MicrosoftDateFormat = 1
	}

	public enum DateParseHandling
	{
		None = 0,
		DateTime = 1,
		DateTimeOffset = 2
	}

	public enum DateTimeZoneHandling
	{
		Local = 0,
		Utc = 1,
		Unspecified = 2,
		RoundtripKind = 3
	}

	/// <summary>
	/// Flags enum: IgnoreAndPopulate is Ignore | Populate, that is 1 | 2 = 3.
	/// </summary>
	[Flags]
	public enum DefaultValueHandling
	{
		Include = 0,
		Ignore = 1,
		Populate = 2,
		IgnoreAndPopulate = 3
	}

	public enum FloatFormatHandling
	{
		String = 0,
		Symbol = 1,
		DefaultValue = 2
	}

	public enum FloatParseHandling
	{
		Double = 0,
		Decimal = 1
	}

	public enum Formatting
	{
		None = 0,
		Indented = 1
	}

	/// <summary>
	/// Rent takes a minimum length, and Return accepts an array back.
	/// </summary>
	public interface IArrayPool<T>
	{
		T[] Rent (int minimumLength);
		void Return (T[] array);
	}

	public interface IJsonLineInfo
	{
		bool HasLineInfo ();
		int LineNumber { get; }
		int LinePosition { get; }
	}

	internal enum JsonContainerType
	{
		None = 0,
		Object = 1,
		Array = 2,
		Constructor = 3
	}

	public enum MemberSerialization
	{
		OptOut = 0,
		OptIn = 1,
		Fields = 2
	}

	public enum MetadataPropertyHandling
	{
		Default = 0,
		ReadAhead = 1,
		Ignore = 2
	}

	public enum MissingMemberHandling
	{
		Ignore = 0,
		Error = 1
	}

	public enum NullValueHandling
	{
		Include = 0,
		Ignore = 1
	}

	public enum ObjectCreationHandling
	{
		Auto = 0,
		Reuse = 1,
		Replace = 2
	}

	/// <summary>
	/// All equals Objects | Arrays, that is 1 | 2 = 3.
	/// </summary>
	[Flags]
	public enum PreserveReferencesHandling
	{
		None = 0,
		Objects = 1,
		Arrays = 2,
		All = 3
	}

	public enum ReferenceLoopHandling
	{
		Error = 0,
		Ignore = 1,
		Serialize = 2
	}

	public enum Required
	{
		Default = 0,
		AllowNull = 1,
		Always = 2,
		DisallowNull = 3
	}

	public enum StringEscapeHandling
	{
		Default = 0,
		EscapeNonAscii = 1,
		EscapeHtml = 2
	}

	public enum TypeNameAssemblyFormatHandling
	{
		Simple = 0,
		Full = 1
	}

	/// <summary>
	/// Auto uses bit 4, outside All (3), so it is not a combination of Objects and Arrays.
	/// </summary>
	[Flags]
	public enum TypeNameHandling
	{
		None = 0,
		Objects = 1,
		Arrays = 2,
		All = 3,
		Auto = 4
	}
}

namespace NewtonsoftInternal.Json.Converters
{
	/// <summary>
	/// These XML interfaces both extend IXmlNode and add declaration and element members.
	/// </summary>
	internal interface IXmlDeclaration : IXmlNode
	{
		string Version { get; }
		string Encoding { get; set; }
		string Standalone { get; set; }
	}

	internal interface IXmlElement : IXmlNode
	{
		void SetAttributeNode (IXmlNode attribute);
		string GetPrefixOfNamespace (string namespaceUri);
		bool IsEmpty { get; }
	}
}

namespace NewtonsoftInternal.Json.Linq
{
	public enum CommentHandling
	{
		Ignore = 0,
		Load = 1
	}
}
