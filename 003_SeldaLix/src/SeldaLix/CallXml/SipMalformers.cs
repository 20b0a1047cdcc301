using System;
using System.Collections.Generic;
using System.Reflection;

namespace SeldaLix.SipMalforming
{
	/// <summary>
	/// Changes an outgoing SIP message of a session's call on purpose (for negative tests). A
	/// session keeps the malformers that its script added in CallXmlSession.SipMalformers.
	/// </summary>
	public abstract class SipMalformer
	{
		/// <summary>
		/// Returns the message as it is to be sent.
		/// </summary>
		public abstract string Malform(string sipMessage);
	}

	/// <summary>
	/// The registry of SipMalformer types by name, filled by reflection over this assembly the
	/// same way as CallXmlActions.
	/// </summary>
	public static class SipMalformers
	{
		public static readonly Dictionary<string, Type> MalformersByName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		public static void Initialize()
		{
			foreach (Type type in StaticObjects.GetLoadableTypes(Assembly.GetExecutingAssembly()))
			{
				if (type.IsSubclassOf(typeof(SipMalformer)) && !type.IsAbstract && !MalformersByName.ContainsKey(type.Name))
				{
					MalformersByName.Add(type.Name, type);
				}
			}
		}
	}
}
