using System;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Applies a configuration element sent by the OSS/BSS server (the same element a settings module
    /// saves, e.g. &lt;originators&gt;, given as the root or a child of it) to the module.
    /// </summary>
    internal static class OssBssUpdate
    {
        /// <summary>
        /// Returns false when the element is missing or equals what the module would save now; else clears
        /// the module's entities, loads the element and returns true.
        /// </summary>
        internal static bool Apply(ISettingsModule module, XElement root, string elementName, Action clear)
        {
            var e = root.Name == elementName ? root : root.Element(elementName);
            if (e == null)
                return false;
            var current = new XDocument(new XElement("settings"));
            module.Save(current, false);
            if (XNode.DeepEquals(e, current.Root.Element(elementName)))
                return false;
            clear();
            module.Load(new XDocument(new XElement("settings", new XElement(e))));
            return true;
        }
    }
}
