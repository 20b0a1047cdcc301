using System;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// An error in a CallXML script or in what it asks for (a missing attribute, an unknown tag,
	/// a value that is not found). The session raises the script's 'error' event with it.
	/// </summary>
	[Serializable]
	public class CallXmlException : Exception
	{
		public CallXmlException()
		{
		}

		public CallXmlException(string message)
			: base(message)
		{
		}

		public CallXmlException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Thrown when a CSV source has no more lines to read; the session that reads it ends quietly.
	/// </summary>
	[Serializable]
	public class CsvEofException : CallXmlException
	{
		public CsvEofException()
			: base("end of CSV file")
		{
		}
	}

	/// <summary>
	/// No UAC registration can take a call now (none enabled, or all busy); the 'call' action then
	/// creates no call and goes on.
	/// </summary>
	[Serializable]
	public class NoRegistrationsAvailableException : InsufficientResourcesException
	{
		public NoRegistrationsAvailableException()
			: base("no UAC registrations available")
		{
		}

		public NoRegistrationsAvailableException(string message)
			: base(message)
		{
		}
	}
}
