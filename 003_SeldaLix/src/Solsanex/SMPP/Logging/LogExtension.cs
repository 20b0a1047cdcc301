/*
 * Extension methods on ILog that give each level a named call and forward the message, an optional
 * exception and the format arguments to ILog.Write. Fatal, Error, Warn and Info have overloads
 * with and without an exception; Debug and Verbose have only the overload without one.
 */
using System;

namespace Solsanex.SMPP.Logging
{
    public static class LogExtension
    {
        public static void Fatal(this ILog log, Exception ex, string message, params object[] args)
        {
            log.Write(LogLevel.Fatal, message, ex, args);
        }

        public static void Fatal(this ILog log, string message, params object[] args)
        {
            log.Write(LogLevel.Fatal, message, null, args);
        }

        public static void Error(this ILog log, Exception ex, string message, params object[] args)
        {
            log.Write(LogLevel.Error, message, ex, args);
        }

        public static void Info(this ILog log, Exception ex, string message, params object[] args)
        {
            log.Write(LogLevel.Info, message, ex, args);
        }

        public static void Error(this ILog log, string message, params object[] args)
        {
            log.Write(LogLevel.Error, message, null, args);
        }

        public static void Warn(this ILog log, Exception ex, string message, params object[] args)
        {
            log.Write(LogLevel.Warning, message, ex, args);
        }

        public static void Warn(this ILog log, string message, params object[] args)
        {
            log.Write(LogLevel.Warning, message, null, args);
        }

        public static void Info(this ILog log, string message, params object[] args)
        {
            log.Write(LogLevel.Info, message, null, args);
        }

        public static void Debug(this ILog log, string message, params object[] args)
        {
            log.Write(LogLevel.Debug, message, null, args);
        }

        /// <summary>
        /// Verbose maps to LogLevel.Verbose, which FileLogger prints as TRACE.
        /// </summary>
        public static void Verbose(this ILog log, string message, params object[] args)
        {
            log.Write(LogLevel.Verbose, message, null, args);
        }

        public static void Trace(this ILog log, string message, ArraySegment<byte> data)
        {
            // Appends two placeholders to the message, so a call like Trace(log, "Recv", data)
            // with a 3-byte segment writes "Recv Length=3, " followed by the bytes as hex, at
            // Verbose level.
            log.Write(LogLevel.Verbose, message + " Length={0}, {1}", null, data.Count, ByteArray.ToHexString(data));
        }
    }
}
