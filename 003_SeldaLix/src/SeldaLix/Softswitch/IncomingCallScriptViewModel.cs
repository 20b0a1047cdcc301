using System;
using System.Linq;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// The system's incoming-call CallXML script (MainViewModel.IncomingCallXml) as the tenants' pages see it.
    /// </summary>
    public class IncomingCallScriptViewModel
    {
        /// <summary>
        /// The softswitch's script while the settings hold none: authenticate and rate the call
        /// (performaaa), run the tenant's script, then route it through the originator's routing
        /// group (transfer without a target).
        /// </summary>
        public const string DefaultSoftswitchScript = "<callxml><performaaa/><runtenantscript/><transfer/></callxml>";

        /// <summary>
        /// True when the incoming-call script runs the tenants' own scripts (has a &lt;runTenantScript&gt;
        /// element), so that the tenants' incoming-call pages apply.
        /// </summary>
        public bool RunTenantScriptElementExists
        {
            get
            {
                var xml = MainViewModel.Instance.IncomingCallXml;
                if (string.IsNullOrEmpty(xml))
                    return false;
                try
                {
                    return XDocument.Parse(xml).Descendants().Any(x => string.Equals(x.Name.LocalName, "runTenantScript", StringComparison.OrdinalIgnoreCase));
                }
                catch (System.Xml.XmlException)
                {
                    return false;
                }
            }
        }
    }
}
