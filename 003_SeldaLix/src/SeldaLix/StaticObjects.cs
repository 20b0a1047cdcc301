using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SeldaLix.VoipStatus;

namespace SeldaLix
{
    /// <summary>
    /// The program-wide objects: the settings file, the log, the shared Processor. Initialize
    /// loads the settings; each setting is a child element of the root named by SettingsNames,
    /// its text the value, and a missing or empty element reads as the caller's default. Settings
    /// modules (ISettingsModule) keep their own elements in the same document and file.
    /// </summary>
    public static class StaticObjects
    {
        public static readonly CultureInfo CultureInfoEnUs = CultureInfo.GetCultureInfo("en-US");

        public static string BaseDirectory { get; private set; } = AppDomain.CurrentDomain.BaseDirectory;

        public static string AssemblyVersion
        {
            get { return typeof(StaticObjects).Assembly.GetName().Version.ToString(); }
        }

        public static Processor Processor { get; private set; }

        private static readonly object _settingsLock = new object();
        private static XDocument _settings;
        private static string _settingsFilePath;
        private static readonly List<ISettingsModule> _settingsModules = new List<ISettingsModule>();

        /// <summary>
        /// The first of the files that exists is read (names are relative to BaseDirectory); when
        /// none exists the settings start empty and are saved to the first name.
        /// </summary>
        public static void Initialize(string[] settingsFileNames, string logFileNamePrefix)
        {
            Logs.Initialize(Path.Combine(BaseDirectory, "Logs"), logFileNamePrefix, LogLevel.Info);
            if (Processor == null || Processor.IsDisposed)
            {
                Processor = new Processor("StaticObjects");
                Processor.OnException += (exc, action) => Logs.OnException(exc, action, "executing queued action", true);
            }

            lock (_settingsLock)
            {
                var paths = settingsFileNames.Select(x => Path.Combine(BaseDirectory, x)).ToList();
                _settingsFilePath = paths.FirstOrDefault(File.Exists) ?? paths[0];
                _settings = File.Exists(_settingsFilePath)
                    ? XDocument.Load(_settingsFilePath, LoadOptions.PreserveWhitespace)
                    : new XDocument(new XElement("settings"));
                foreach (var m in _settingsModules)
                    m.Load(_settings);
            }
        }

        /// <summary>
        /// Stops the Processor and the log and forgets the registered settings modules.
        /// </summary>
        public static void Dispose()
        {
            if (Processor != null)
                Processor.Dispose();
            Logs.Dispose();
            lock (_settingsLock)
                _settingsModules.Clear();
        }

        #region settings

        /// <summary>
        /// The loaded settings; callers only read it (changes go through the Invoke*/Set* methods,
        /// which save the file).
        /// </summary>
        public static XDocument XmlSettingsDocument_readonly
        {
            get { return _settings; }
        }

        public static ISettings DefaultSettings { get; } = new SettingsReader();

        private class SettingsReader : ISettings
        {
            public int GetInt32SettingsValue(SettingsNames name, int defaultValue)
            {
                return GetSettingsIntValue(name, defaultValue);
            }

            public string GetStringSettingsValue(SettingsNames name)
            {
                return GetSettingsStringValue(name);
            }
        }

        public static XElement GetSettingsElement(XDocument settings, string name, bool createIfNotExists)
        {
            var e = settings.Root.Element(name);
            if (e == null && createIfNotExists)
            {
                e = new XElement(name);
                settings.Root.Add(e);
            }
            return e;
        }

        public static string GetSettingsStringValue(SettingsNames name)
        {
            lock (_settingsLock)
            {
                if (_settings == null)
                    return null;
                var e = GetSettingsElement(_settings, name.ToString(), false);
                return e == null ? null : e.Value;
            }
        }

        public static string GetSettingsStringValue(SettingsNames name, string defaultValue)
        {
            return GetSettingsStringValue(name) ?? defaultValue;
        }

        public static string GetSettingsStringValue_NonEmpty(SettingsNames name, string defaultValue)
        {
            var v = GetSettingsStringValue(name);
            return string.IsNullOrEmpty(v) ? defaultValue : v;
        }

        public static string GetRequiredSettingsStringValue(SettingsNames name)
        {
            var v = GetSettingsStringValue(name);
            if (string.IsNullOrEmpty(v))
                throw new ApplicationException(string.Format("setting '{0}' is not set", name));
            return v;
        }

        public static int? GetSettingsIntValueNullable(SettingsNames name)
        {
            int v;
            return int.TryParse(GetSettingsStringValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int?)null;
        }

        public static int GetSettingsIntValue(SettingsNames name, int defaultValue)
        {
            return GetSettingsIntValueNullable(name) ?? defaultValue;
        }

        public static double? GetSettingsDoubleValueNullable(SettingsNames name)
        {
            return DoubleEx.ParseNullable(GetSettingsStringValue(name));
        }

        public static void SetSettingsValueAndSaveAndAply(SettingsNames name, string value)
        {
            InvokeDirectSettingsModificationAndSave(doc => GetSettingsElement(doc, name.ToString(), true).Value = value ?? "");
        }

        /// <summary>
        /// Runs the change on the settings document and writes the file, under the settings lock.
        /// </summary>
        public static void InvokeDirectSettingsModificationAndSave(Action<XDocument> modification)
        {
            lock (_settingsLock)
            {
                modification(_settings);
                _settings.Save(_settingsFilePath);
            }
        }

        /// <summary>
        /// Remembers the module and loads it from the settings now (and again on Initialize).
        /// </summary>
        public static void RegisterSettingsModule(ISettingsModule module)
        {
            lock (_settingsLock)
            {
                _settingsModules.Add(module);
                if (_settings != null)
                    module.Load(_settings);
            }
        }

        public static void InvokeSaveSettingsModule(ISettingsModule module)
        {
            InvokeSaveSettingsModules(new[] { module });
        }

        public static void InvokeSaveSettingsModules(IEnumerable<ISettingsModule> modules)
        {
            InvokeDirectSettingsModificationAndSave(doc =>
            {
                foreach (var m in modules)
                    m.Save(doc, false);
            });
        }

        #endregion

        #region stored passwords

        // Passwords in the settings file are kept AES-encrypted (base64 of IV + cipher text) so the
        // file shows no plain password. Null stays null.
        private static readonly byte[] _passwordKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("SeldaLix.SIP stored passwords"));

        public static string EncryptDemoEventMessage(string s)
        {
            if (s == null)
                return null;
            using (var aes = Aes.Create())
            {
                aes.Key = _passwordKey;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(s);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        /// <summary>
        /// The reverse of EncryptDemoEventMessage; null and empty text are returned as they are.
        /// </summary>
        public static string DecryptDemoEventMessage(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            var data = Convert.FromBase64String(s);
            using (var aes = Aes.Create())
            {
                aes.Key = _passwordKey;
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        public static string EncryptDemoEventMessage2(string s)
        {
            return EncryptDemoEventMessage(s);
        }

        public static string Decrypt2(string s)
        {
            return DecryptDemoEventMessage(s);
        }

        #endregion

        /// <summary>
        /// Telemetry: posts the event (type, data, version) to the URL of the setting
        /// DemoEventsCollectorUrl; without that setting nothing is sent. Errors are only logged.
        /// </summary>
        public static void SendDemoEvent(string eventType, string eventData)
        {
            var url = GetSettingsStringValue(SettingsNames.DemoEventsCollectorUrl);
            if (string.IsNullOrEmpty(url))
                return;
            var client = new WebClient();
            client.UploadValuesCompleted += (s, e) =>
            {
                if (e.Error != null)
                    Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Warning, "sending demo event failed: {0}", e.Error.Message);
                client.Dispose();
            };
            client.UploadValuesAsync(new Uri(url), new NameValueCollection
            {
                { "type", eventType },
                { "data", eventData },
                { "version", AssemblyVersion }
            });
        }

        /// <summary>
        /// Set by the SIP module while the engine runs; ReportMainThreadIsAlive passes the
        /// description to it.
        /// </summary>
        public static Action<string> OnMainThreadIsAlive;

        public static void ReportMainThreadIsAlive(string description)
        {
            var a = OnMainThreadIsAlive;
            if (a != null)
                a(description);
        }

        /// <summary>
        /// The assembly's types, less those that cannot be loaded.
        /// </summary>
        public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
