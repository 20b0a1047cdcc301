/*
 * Reads named settings, integers with a default given by the caller, and lets modules load and
 * save their state in an XML document, including on a timer.
 */
using System;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace SeldaLix
{

    [ComVisible(true), Guid("8308BBB7-9585-40fb-A3C1-4FC3AD574093")]
    public interface ISettings
    {
        int GetInt32SettingsValue(SettingsNames name, int defaultValue);
        string GetStringSettingsValue(SettingsNames name);
    }

    public interface ISettingsModule 
    {
        void Load(XDocument settings);
        void Save(XDocument settings, bool invokedOnTimer);
    }
}
