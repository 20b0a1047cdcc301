using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// The part of the program that writes a log line; the native engine passes it through
    /// IMediaGatewayController.WriteToLog.
    /// </summary>
    [ComVisible(true), Guid("7C0E3A52-4D61-4B8E-9E0B-2F6A3D1C5B21")]
    public enum LogModule
    {
        callxml,
        ssk,
        sim,
        web,
        smpp,
        MW1,
        avga,
        sipmsg,
        mvvm,
        fax,
        WebUi
    }

    public interface ILog
    {
        LogLevel Level { get; set; }
        void Write(string module, string objectName, string text, LogLevel level);
    }

    /// <summary>
    /// The program's one log: StaticObjects.Initialize opens it; before that (and after Dispose)
    /// nothing is written.
    /// </summary>
    public static class Logs
    {
        public static Log Log { get; private set; }

        public static readonly Dictionary<LogModule, string> _moduleNames = CreateModuleNames();

        private static Dictionary<LogModule, string> CreateModuleNames()
        {
            var names = new Dictionary<LogModule, string>();
            foreach (LogModule m in Enum.GetValues(typeof(LogModule)))
                names.Add(m, m.ToString());
            return names;
        }

        public static void Initialize(string path, string name, LogLevel level)
        {
            Dispose();
            Log = new Log(path, name, level, true, true);
        }

        public static void Dispose()
        {
            var log = Log;
            Log = null;
            if (log != null)
                log.Dispose();
        }

        public static bool LogLevel_flag_info { get { return Log != null && Log.Level >= LogLevel.Info; } }
        public static bool LogLevel_flag_debug { get { return Log != null && Log.Level >= LogLevel.Debug; } }
        public static bool LogLevel_flag_trace { get { return Log != null && Log.Level >= LogLevel.Trace; } }

        public static void WriteToLog(LogModule module, object obj, LogLevel level, string format, params object[] args)
        {
            var log = Log;
            if (log == null || level > log.Level)
                return;
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            log.Write(_moduleNames[module], obj == null ? null : obj.ToString(), text, level);
        }

        /// <summary>
        /// With stackTrace the whole exception is an error line; otherwise Log.WriteException
        /// decides, writing disposed/invalid-operation/application exceptions as warnings.
        /// </summary>
        public static void OnException(Exception exc, object obj = null, string context = null, bool stackTrace = false)
        {
            var log = Log;
            if (log == null)
                return;
            string objectName = obj == null ? null : obj.ToString();
            if (stackTrace)
                log.WriteError("exc", objectName, "{0}{1}", context == null ? "exception: " : string.Format("'{0}' failed: ", context), exc);
            else
                log.WriteException("exc", exc, objectName, context, false);
        }

        public static Exception GetInnerException(Exception exc)
        {
            while (exc.InnerException != null)
                exc = exc.InnerException;
            return exc;
        }
    }
}
