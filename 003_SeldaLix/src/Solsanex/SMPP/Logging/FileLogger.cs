/*
 * Writes log entries to a file on a background task. Write formats each entry on the caller's
 * thread, queues an action that writes it, and starts the task if it has not been started yet.
 * WriteToFile opens the file in append mode, retrying on failure, drains the queue, and then
 * flushes and closes the file. Its finally block installs a fresh, unstarted task and starts it at
 * once if entries arrived in the meantime. _queueLock guards the queue and _fileThreadLock guards
 * the task reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Logging
{
    public class FileLogger : ILog
    {
        public FileLogger(string filePath, LogLevel minLevel, string loggerName = "")
        {
            _filePath = filePath;
            _minLevel = minLevel;
            _loggerName = loggerName;
            // Created but not started; the first Write that passes the level check starts it.
            _fileWriteTask = new Task(WriteToFile);
        }

        public bool IsEnabled(LogLevel level)
        {
            // Enabled for levels at or above the minimum in the enum's order.
            return level >= _minLevel;
        }

        public void Write(LogLevel level, string message, Exception ex, params object[] args)
        {
            if (level < _minLevel)
                return;

            var sb = new StringBuilder();
            // Uses local time in a fixed day.month.year format, with the invariant culture so the
            // output does not depend on the machine's culture.
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:dd.MM.yyyy HH:mm:ss}:", DateTime.Now);
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}:", GetLevelString(level));
            // The managed thread id is right-aligned to a width of 3.
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0,3}:", Environment.CurrentManagedThreadId);
            if (!String.IsNullOrEmpty(_loggerName))
                sb.AppendFormat(CultureInfo.InvariantCulture, " ({0})", _loggerName);
            sb.Append(' ');
            // The message is used as a composite format string for args, so braces in it that are
            // not valid placeholders make AppendFormat throw FormatException.
            sb.AppendFormat(CultureInfo.InvariantCulture, message, args);

            if (ex != null)
            {
                sb.AppendLine();
                sb.Append("Exception: ");
                sb.Append(ex);
            }

            lock (_queueLock)
                _queue.Enqueue(w => { w.WriteLine(sb.ToString()); });

            lock (_fileThreadLock)
            {
                // Only a task in the Created state is started; a running task drains the new entry
                // itself, and a finished one is replaced in WriteToFile's finally block.
                if (_fileWriteTask.Status == TaskStatus.Created)
                    _fileWriteTask.Start();
            }
        }

        private static string GetLevelString(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal:
                    return "FATAL";
                case LogLevel.Error:
                    return "ERROR";
                case LogLevel.Warning:
                    return "WARN ";
                case LogLevel.Info:
                    return "INFO ";
                case LogLevel.Debug:
                    return "DEBUG";
                case LogLevel.Verbose:
                    return "TRACE";
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// May start with an empty queue; Dequeue runs only while an entry is queued.
        /// Entries are dequeued and written one at a time under the queue lock.
        /// </summary>
        private void WriteToFile()
        {
            int writeCount;

            try
            {
                // Starts the retry delay at 10 ms.
                using (StreamWriter sw = OpenWriter(_filePath, 10))
                {
                    // The lock is held for one entry at a time, so Write can keep queueing while
                    // the file is written; the loop ends as soon as it observes an empty queue.
                    do
                    {
                        lock (_queueLock)
                        {
                            if (_queue.Count > 0)
                                _queue.Dequeue()(sw);
                            writeCount = _queue.Count;
                        }
                    } while (writeCount > 0);
                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                // Instead of using `Log.ErrorFormat` we dump the log to the console.
                // The reason is to avoid infinite recursion if the whole logging is failing.
                // This console write is very important too.
                Console.Error.WriteLine("FileLogger failed to write to file {0}. Exception: {1}", _filePath, ex.ToString());
                // After a failure the pending entries are discarded rather than retried.
                lock (_queueLock)
                {
                    // If the logger fails, we better clear the queue.
                    _queue.Clear();
                }
            }
            finally
            {
                lock (_fileThreadLock)
                {
                    // Entries queued after the drain loop saw an empty queue, but while the task
                    // still counted as running, started no task. This check picks them up.
                    _fileWriteTask = new Task(WriteToFile);
                    lock (_queueLock)
                    {
                        if (_queue.Count > 0)
                            _fileWriteTask.Start(); // There are still messages in the queue so it is required to invoke this method again
                    }
                }
            }
        }

        public void WaitForFinish()
        {
            Task task;
            lock (_fileThreadLock)
                task = _fileWriteTask;

            // Waits only for a task already running; for any other status, such as a replacement
            // task queued but not yet running, it returns at once.
            if (task.Status == TaskStatus.Running)
                task.Wait();
        }

        private static StreamWriter OpenWriter(string filePath, int sleep)
        {
            try
            {
                // Appends and shares the file for reading, so other processes can read the log
                // while it is written.
                return new StreamWriter(
                    new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096), Encoding.UTF8, 4096);
            }
            catch (Exception)
            {
                // The delay doubles on each failure: attempts use 10, 20, 40 … 2560 ms, which adds
                // up to 5110 ms of waiting. The tenth attempt, at 5120, rethrows its exception.
                if (sleep < 5000)
                    Task.Delay(sleep).Wait();
                else
                {
                    throw;
                }
            }

            return OpenWriter(filePath, sleep*2);
        }

        private readonly string _filePath;
        private readonly LogLevel _minLevel;
        private readonly string _loggerName;
        /// <summary>
        /// Not readonly because WriteToFile replaces it after each run; reads and writes take
        /// _fileThreadLock.
        /// </summary>
        private Task _fileWriteTask;

        private readonly object _queueLock = new object();
        private readonly object _fileThreadLock = new object();

        /// <summary>
        /// Holds pending writes as actions, which WriteToFile runs with the open writer.
        /// </summary>
        private readonly Queue<Action<StreamWriter>> _queue = new Queue<Action<StreamWriter>>();
    }
}
