/*
 * Writes log lines to files through one background thread per instance. Callers' Write calls
 * filter by Level and add a timestamped task to a queue under a lock. The worker thread takes
 * tasks one by one, formats each line, and appends it to a file chosen by the task's date and
 * hour. Optional secondary logs get copies of errors or warnings. Dispose sets the stop flag,
 * waits for the worker to close its file, then disposes the secondary logs. When the queue grows
 * past MaxQueueCount, a single note is queued and the next 100 messages are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SeldaLix {
	public class Log: IDisposable, ILog {
		private Thread thread;
		private readonly Queue<WriteMessageTask> tasks= new Queue<WriteMessageTask>();
		private readonly string fileName;
		public readonly string path;
		/// <summary>
		/// Set by Dispose and polled by the worker loop; tasks still queued when it turns true are
		/// left unwritten.
		/// </summary>
		private bool stopingThread;
		private FileStream fileStream;
		private BinaryWriter binaryWriter;
		/// <summary>
		/// Time of the last written task, starting at MinValue; ChangeFileIfNewHour compares it
		/// with each new task to decide whether to open another file.
		/// </summary>
		private DateTime lastTime= DateTime.MinValue;
		private Log additionalErrorLog;
		private Log additionalWarningLog;
		/// <summary>
		/// Set to 100 on overload; each later Write decrements it and returns early until it
		/// reaches zero.
		/// </summary>
		private int numberOfMessagesToSkipOnOverload;

		[DllImport("Kernel32.dll", CharSet= CharSet.Ansi, ExactSpelling= false, PreserveSig= true, CallingConvention= CallingConvention.StdCall)]
		public static extern Int32 GetCurrentThreadId();

		public LogLevel Level { get; set; }

		public int MaxQueueCount { get; set; }

		/// <summary>
		/// Throws if path is empty or name is null. With name "app", the main file is "app.log",
		/// and the secondary logs are "app_err.log" (Error level) and "app_wrn.log" (Warning
		/// level); those never get secondary logs of their own.
		/// </summary>
		public Log(string path, string name, LogLevel defaultLevel, bool createAdditionalErrorLog, bool createAdditionalWarningLog) {
			if(string.IsNullOrEmpty(path))
				throw new ArgumentNullException("path");
			if(name==null)
				throw new ArgumentNullException("name");
			fileName= name+".log";
			this.path= path;
			Level= defaultLevel;
            MaxQueueCount = 10000;

            // The worker starts at once, but the file is opened only when the first task is
            // written.
            thread = new Thread(ThreadEntry);
			thread.Start();
			if(createAdditionalErrorLog)
				additionalErrorLog= new Log(path, name+"_err", LogLevel.Error, false, false);
			if(createAdditionalWarningLog)
				additionalWarningLog= new Log(path, name+"_wrn", LogLevel.Warning, false, false);
		}

		/// <summary>
		/// Join returns only after the worker has left its loop and closed the file, so the
		/// secondary logs are disposed after the main file is released.
		/// </summary>
		public void Dispose() {
			stopingThread= true;
			thread.Join();
			if(additionalErrorLog!=null) {
				additionalErrorLog.Dispose();
				additionalErrorLog= null;
			}
			if(additionalWarningLog!=null) {
				additionalWarningLog.Dispose();
				additionalWarningLog= null;
			}
		}

		/// <summary>
		/// Start time plus stopwatch elapsed gives timestamps that keep rising even if the system
		/// clock is changed later: a start of 10:00:00 plus 90 minutes elapsed reads 11:30:00.
		/// </summary>
		private static readonly DateTime _timeStarted = DateTime.Now;
		private static readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
		public static DateTime DateTimeNowNonInterrupted {
			get { return _timeStarted + _stopwatch.Elapsed; }
		}

		/// <summary>
		/// Captures the caller's managed thread id and time at creation, so each line shows the
		/// writer's thread, not the worker's.
		/// </summary>
		class WriteMessageTask {
			public readonly string module;
			public readonly string objectName;
			public readonly string text;
			public readonly LogLevel level;
			public readonly int threadId;
			public readonly DateTime time;

			public WriteMessageTask(string module, string objectName, string text, LogLevel level) {
				this.module = module;
				this.objectName= objectName;
				this.text= text;
				this.level= level;
                threadId = Thread.CurrentThread.ManagedThreadId;
                time = Log.DateTimeNowNonInterrupted;
            }
		}

		/// <summary>
		/// The skip counter is checked before the level, so messages are dropped during an overload
		/// whatever their level; forwarding and events happen only after the message is queued.
		/// </summary>
		public void Write( string module, string objectName, string text, LogLevel level) {
			if(numberOfMessagesToSkipOnOverload>0) {
				Interlocked.Decrement(ref numberOfMessagesToSkipOnOverload);
				return;
			}
			if(level>Level)
				return;
			if(thread==null)
				throw new ObjectDisposedException("log "+fileName);

            WriteMessageTask newTask;
			// With MaxQueueCount 10000 and 10001 queued tasks, only the overload note is queued;
			// this message, its forwarding and its events are all dropped.
			if(tasks.Count>MaxQueueCount) {
				numberOfMessagesToSkipOnOverload= 100;
                lock(tasks)
					tasks.Enqueue(new WriteMessageTask("Log", "Log", "!!!!!!!!!!!! too many tasks in log queue: "+tasks.Count, LogLevel.Error));
				return;
			}
			newTask= new WriteMessageTask(module, objectName, text, level);
			lock(tasks)
				tasks.Enqueue(newTask);

			// Secondary logs repeat the full Write path, so their own Level and overload handling
			// apply.
			if(level==LogLevel.Error&&additionalErrorLog!=null)
				additionalErrorLog.Write(module, objectName, text, level);
			if(level==LogLevel.Warning&&additionalWarningLog!=null)
				additionalWarningLog.Write(module, objectName, text, level);

			// Both events are raised synchronously on the caller's thread.
			if(LineWritten!=null)
				LineWritten(objectName, text);
			if(level==LogLevel.Error&&ErrorLineWritten!=null)
				ErrorLineWritten(objectName, text);
		}

		public event LogEventHandler LineWritten;
		public event LogEventHandler ErrorLineWritten;
		public delegate void LogEventHandler( string objectName, string message );

		/// <summary>
		/// string.Format runs before the level check, and the default level is Debug.
		/// </summary>
		public void Write( string module, string objectName, string format, params object[] args) {
			Write(module, objectName, string.Format(format, args), LogLevel.Debug);
		}

		public void Write( string module, string objectName, string text) {
			Write(module, objectName, text, LogLevel.Debug);
		}

		public void WriteError( string module, string objectName, string format, params object[] args) {
			Write(module, objectName, string.Format(format, args), LogLevel.Error);
		}

		public void WriteError( string module, string objectName, string text) {
			Write(module, objectName, text, LogLevel.Error);
		}

		public void WriteWarning( string module, string objectName, string format, params object[] args) {
			Write(module, objectName, string.Format(format, args), LogLevel.Warning);
		}

		public void WriteWarning( string module, string objectName, string text) {
			Write(module, objectName, text, LogLevel.Warning);
		}

		public void WriteException( string module, Exception exc, string operationName) {
			WriteException(module, exc, null, operationName, true);
		}

		/// <summary>
		/// When assertionExceptionsAreCritical is false, ObjectDisposedException,
		/// InvalidOperationException and ApplicationException become warnings; if the innermost
		/// exception is one of these, that one is reported instead. Example: action "save" wrapping
		/// an InvalidOperationException "busy" logs the warning "'save' failed: busy". Errors log
		/// the whole exception text.
		/// </summary>
		public void WriteException(string module, Exception exc, string relatedObject, string relatedActionName, bool assertionExceptionsAreCritical) {
			bool isError1= true;
			if(!assertionExceptionsAreCritical) {
				if(exc is ObjectDisposedException || exc is InvalidOperationException
						|| exc is ApplicationException)
					isError1= false;
			}
			Exception lastInnerException;
			// Walks the InnerException chain to the innermost exception.
			for(lastInnerException= exc; lastInnerException.InnerException!=null; lastInnerException= lastInnerException.InnerException)
				;
			if(!assertionExceptionsAreCritical) {
				if(lastInnerException is ApplicationException || lastInnerException is ObjectDisposedException
						|| lastInnerException is InvalidOperationException) {
					isError1= false;
					exc= lastInnerException;
				}
			}
			string msgPrefix;
			if(relatedActionName!=null)
				msgPrefix= string.Format("'{0}' failed: ", relatedActionName);
			else if(relatedObject!=null)
				msgPrefix= string.Format("exception in '{0}': ", relatedObject);
			else
				msgPrefix= "exception: ";
			if(isError1)
				WriteError(module, relatedObject, "{0}{1}", msgPrefix, exc);
			else
				WriteWarning(module, relatedObject, "{0}{1}", msgPrefix, relatedActionName==null? exc: (object)exc.Message);
		}


		/// <summary>
		/// Only the dequeue runs under the lock, so file I/O never blocks callers. A failing write
		/// is swallowed so the thread keeps running, and an empty queue makes it sleep 10 ms.
		/// </summary>
		private void ThreadEntry() {
            while (!stopingThread)
            {
                WriteMessageTask task = null;
                lock (tasks)
                {
                    if (tasks.Count != 0)
                        task = tasks.Dequeue();
                }
                if (task != null)
                {
                    try
                    {
                        WriteMessage(task);
                    }
                    catch (Exception) { }
                }
                else Thread.Sleep(10);
            }

            CloseFileIfOpened();
        }

		/// <summary>
		/// Minute 5, second 7, ms 42, thread 12, error gives "05:07.042[00012]~err~
		/// [mod]\t[obj]\ttext\r\n". The hour is omitted because each file covers one hour.
		/// </summary>
		private void WriteMessage(WriteMessageTask task) {
			ChangeFileIfNewHour(task.time);
            StringBuilder str = new StringBuilder();

            str.AppendFormat("{0:d2}:{1:d2}.{2:d3}[{3:d5}]", new object[] {
                        task.time.Minute, task.time.Second, task.time.Millisecond, task.threadId
                    });
            switch (task.level) {
                case LogLevel.Error:
                    str.Append("~err~ ");
                    break;
                case LogLevel.Warning:
                    str.Append("~wrn~ ");
                    break;
                case LogLevel.Info:
                    str.Append("~inf~ ");
                    break;
                case LogLevel.Trace:
                    str.Append("~trc~ ");
                    break;
                default:
                    str.Append("~dbg~ ");
                    break;
            }
            if (!string.IsNullOrEmpty(task.module))
                str.AppendFormat("[{0}]\t", task.module);
            if (!string.IsNullOrEmpty(task.objectName))
                str.AppendFormat("[{0}]\t", task.objectName);
            str.Append(task.text);
            str.Append("\r\n");

			string line2=  Log.Replace(str.ToString()); 
			// Writes the chars encoded with code page 1251, with no length prefix.
			binaryWriter.Write(line2.ToCharArray());

            // A flush per line lets readers sharing the file see each line at once.
            fileStream.Flush();
            lastTime = task.time;
        }
		/// <summary>
		/// Order matters: "pjsip" must be replaced before "pj", or it would become "s3ssip" instead
		/// of "s3sip".
		/// </summary>
		public static string Replace(string str)
		{
			str = str.Replace("pjsip", "s3sip");
			str = str.Replace("PJSIP", "S3SIP");
			str = str.Replace("pj", "s3s");
			str = str.Replace("PJ", "S3S");
			return str;
		}

        /// <summary>
        /// Doubles braces so the text is printed literally when used as a format string: "a{b}"
        /// becomes "a{{b}}".
        /// </summary>
        public static string Replace4GUI(string str)
        {
            str = str.Replace("{", "{{");
            str = str.Replace("}", "}}");
            return str;
        }

		public static void CreateSubdirectories(string directoryPath) {
			int startIndex= 0;
			for(; ; ) {
				int slashIndex;
				slashIndex= directoryPath.IndexOf(Path.DirectorySeparatorChar, startIndex);
				if(slashIndex==-1)
					break;
				string dirName= directoryPath.Substring(0, slashIndex);
				if(Directory.Exists(dirName))
					Directory.CreateDirectory(dirName);
				startIndex= slashIndex+1;
			}
			// Directory.CreateDirectory also creates any missing parent folders.
			if(!Directory.Exists(directoryPath))
				Directory.CreateDirectory(directoryPath);
		}
        
		/// <summary>
		/// Layout is path\yyyy_MM_dd\HH_name.log.
		/// </summary>
		private void OpenFileAndCreateDirectory(DateTime time) {
			CreateSubdirectories(path);
			string dirPath = Path.Combine(path, string.Format("{0}_{1:d2}_{2:d2}", time.Year, time.Month, time.Day));
			CreateSubdirectories(dirPath);
			string filePath = Path.Combine(dirPath, string.Format("{0:d2}_{1}", time.Hour, fileName));
			// OpenOrCreate plus a seek to the end appends to an existing file for the same hour,
			// and FileShare.Read lets other processes read it while it is open.
			fileStream= new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
			fileStream.Seek(0, SeekOrigin.End);
			binaryWriter= new BinaryWriter(fileStream, Encoding.GetEncoding(1251));
		}

		private void ChangeFileIfNewHour(DateTime time) {
			// A null stream (the first task) or a change of hour, day or month opens a new file;
			// the year is not compared.
			if(fileStream==null||time.Hour!=lastTime.Hour||time.Day!=lastTime.Day||time.Month!=lastTime.Month) {
				CloseFileIfOpened();
				OpenFileAndCreateDirectory(time);
			}
		}

		private void CloseFileIfOpened() {
			if(fileStream!=null) {
				fileStream.Close();
				fileStream.Dispose();
				fileStream= null;
			}
		}
	}
}
