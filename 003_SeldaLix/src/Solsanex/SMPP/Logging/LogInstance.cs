/*
 * LogManager holds one process-wide ILogFactory that starts as a NullLogFactory, and it hands out
 * loggers by name or by a type's full name. Passing null to either setter falls back to a
 * NullLogFactory, so the factory is never null. FuncLogFactory adapts a delegate to the factory
 * interface; NullLogger reports every level as disabled and discards writes.
 */
using System;

namespace Solsanex.SMPP.Logging
{
    public static class LogManager
    {
        private static ILogFactory s_logFactory = new NullLogFactory();

        public static ILog GetLogger(string loggerName)
        {
            return s_logFactory.GetLogger(loggerName);
        }

        public static ILog GetLogger<T>()
        {
            // Uses the namespace-qualified type name as the logger name.
            return s_logFactory.GetLogger(typeof(T).FullName);
        }

        [Obsolete("Use SetLoggerFactory(ILogFactory logFactor)")]
        public static void SetLoggerFactory(GetLoggerDelegate getLogger)
        {
            if (getLogger != null)
                s_logFactory = new FuncLogFactory(getLogger);
            else
                s_logFactory = new NullLogFactory(); // Null logger to avoid "if not null" everywhere
        }

        /// <summary>
        /// Only loggers requested afterwards come from the new factory; loggers already returned
        /// are not replaced.
        /// </summary>
        public static void SetLoggerFactory(ILogFactory logFactory)
        {
            s_logFactory = logFactory ?? new NullLogFactory(); // Null logger to avoid "if not null" everywhere
        }
    }

    internal class FuncLogFactory : ILogFactory
    {
        private readonly GetLoggerDelegate _getLogger;

        public FuncLogFactory(GetLoggerDelegate getLogger)
        {
            _getLogger = getLogger;
        }

        public ILog GetLogger(string loggerName)
        {
            // Returns whatever the delegate returns for the name, with no caching here.
            return _getLogger(loggerName);
        }
    }

    public class NullLogFactory : ILogFactory
    {
        public ILog GetLogger(string loggerName)
        {
            // A new NullLogger is created on every call.
            return new NullLogger();
        }
    }

    public class NullLogger : ILog
    {
        public bool IsEnabled(LogLevel level)
        {
            return false;
        }

        public void Write(LogLevel level, string message, Exception ex, params object[] args)
        {
        }
    }
}
