using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Xml.Linq;
using SeldaLix.SipMalforming;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Base class for all static CallXML XML commands.
	/// </summary>
	public abstract class CallXmlAction
	{
		public abstract IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback);
		public abstract void EndExecute(IAsyncResult ar);

        public override string ToString()
        {
            // This returns the first registered tag, so WaitForSignal prints as "waitforsignal".
            // Classes without the attribute fall back to the base ToString.
            object[] attributes = GetType().GetCustomAttributes(typeof(CallXmlActionAttribute), false);
            if (attributes.Length != 0)
            {
                CallXmlActionAttribute at = (CallXmlActionAttribute)attributes[0];
                foreach (string name in at.xmlTags)
                {
                    return name;
                }
            }

            return base.ToString();
        }

        /// <summary>
        /// Called when the object is going to be destroyed. Useful for removing static-usage objects.
        /// </summary>
        public virtual void OnApplicationServerDisposing()
        {
            
        }
	}

	/// <summary>
	/// The attribute to assign to all exported CallXML XML commands
	/// that are implemented in CallXML assembly.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	[Serializable()]
	public class CallXmlActionAttribute : System.Attribute
	{
		public readonly List<string> xmlTags;

		/// <summary>
		/// The XML commands which the class handles.
		/// </summary>
		public CallXmlActionAttribute(params string[] xmlTags)
		{
			this.xmlTags = new List<string>(xmlTags);
		}
	}

	public static class CallXmlActions
	{
		public static readonly Dictionary<string, Type> ActionsByTag = new Dictionary<string, Type>();
		private static void Initialize(System.Reflection.Assembly assembly)
		{
		    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> CallXmlActions.Initialize()");
			// Only subclasses carrying the attribute are registered. The attribute is not
			// inherited, so each derived class needs its own.
			foreach (Type type in StaticObjects.GetLoadableTypes(assembly))
			{
				if (type.IsSubclassOf(typeof(CallXmlAction)))
				{
					object[] attributes = type.GetCustomAttributes(typeof(CallXmlActionAttribute), false);
					if (attributes.Length != 0)
					{
						CallXmlActionAttribute at = (CallXmlActionAttribute)attributes[0];
						foreach (string name in at.xmlTags)
						{
							// On a duplicate tag, the first type found keeps it and later ones are
							// skipped without error. Repeated Initialize calls therefore add
							// nothing.
							if (!ActionsByTag.ContainsKey(name))
								ActionsByTag.Add(name, type);
						}
					}
				}
			}
		    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<< CallXmlActions.Initialize()");
		}

		public static void Initialize()
		{
			Initialize(System.Reflection.Assembly.GetExecutingAssembly());
            
            SipMalformers.Initialize();
		}
	}
}
