/*
 * Maps each ILogProvider to its logger through a weak reference. The logger comes from LogManager
 * under the provider's Name, both on first use and again whenever the earlier logger has been
 * collected.
 */
using System;
using System.Collections.Concurrent;

namespace Solsanex.SMPP.Logging
{
    internal class LoggerCache
    {
        public int Count { get { return _cache.Count; } }

        private readonly ConcurrentDictionary<ILogProvider, WeakReference<ILog>> _cache =
            new ConcurrentDictionary<ILogProvider, WeakReference<ILog>>();

        public ILog this[ILogProvider provider]
        {
            get
            {
                WeakReference<ILog> refLog;
                if (!_cache.TryGetValue(provider, out refLog))
                {
                    // The weak reference, which does not track resurrection, means the cache alone
                    // does not keep a logger alive.
                    refLog = new WeakReference<ILog>(LogManager.GetLogger(provider.Name), false);
                    _cache[provider] = refLog;
                }
                ILog log;
                if (!refLog.TryGetTarget(out log))
                {
                    log = LogManager.GetLogger(provider.Name);
                    // Re-targets the existing reference, so the dictionary entry stays in place.
                    refLog.SetTarget(log);
                }
                return log;
            }
        }

        public void Remove(ILogProvider logProvider)
        {
            WeakReference<ILog> val;
            // Removing a provider that has no entry does nothing.
            _cache.TryRemove(logProvider, out val);
        }
    }
}
