using System;
using System.Web;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// A row of the admin's settings table (MainViewModel.SettingsItems): one setting of the settings file, its
    /// value edited in place.
    /// </summary>
    public class SettingsItemViewModel : IDataElementForHtmlTable
    {
        public readonly SettingsNames Name;

        public SettingsItemViewModel(SettingsNames name)
        {
            Name = name;
        }

        public string Value
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                return StaticObjects.GetSettingsStringValue(Name);
            }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                StaticObjects.InvokeDirectSettingsModificationAndSave(doc => StaticObjects.GetSettingsElement(doc, Name.ToString(), true).Value = value ?? "");
            }
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Setting</th><th>Value</th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td><s3EditText value='Value' width='300px' /></td></tr>", HttpUtility.HtmlEncode(Name.ToString()));
        string IDataElementForHtmlTable.Id => Name.ToString();
    }
}
