using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace SeldaLix
{
    /// <summary>
    /// Parsed XML files (CallXML scripts and their includes) kept in memory, so a script that
    /// many calls run is read once: a cached document is used while the file's last write time is
    /// unchanged. The include's cache attribute "false" reads the file every time.
    /// </summary>
    public class FileCache
    {
        class Entry
        {
            public DateTime LastWriteTimeUtc;
            public XDocument Document;
        }

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public XDocument ReadXmlFileSyncOrGetCachedImmediately(string fileName, string cache)
        {
            var fullName = Path.GetFullPath(fileName);
            if (cache == "false")
                return XDocument.Load(fullName);
            var lastWriteTimeUtc = File.GetLastWriteTimeUtc(fullName);
            lock (_entries)
            {
                Entry e;
                if (_entries.TryGetValue(fullName, out e) && e.LastWriteTimeUtc == lastWriteTimeUtc)
                    return e.Document;
            }
            var doc = XDocument.Load(fullName);
            lock (_entries)
            {
                _entries[fullName] = new Entry { LastWriteTimeUtc = lastWriteTimeUtc, Document = doc };
            }
            return doc;
        }
    }
}
