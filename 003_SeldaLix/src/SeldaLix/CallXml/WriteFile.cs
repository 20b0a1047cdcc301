/*
 * Handles "writefile". It appends the value attribute as ASCII text to the file named by fileName;
 * relative names are resolved against the current CallXML location. With splitInterval, state that
 * the engine keeps per resolved path switches writing to a new time-stamped file once the interval
 * since the last switch has passed. The operation always completes synchronously.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.IO.Compression;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Writes to file (additional datafile per-call for now).
	/// Use to write call legs or other information for future processing.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("writefile")]
	public class WriteFile : CallXmlAction
	{
        private const string attr_fileName = "fileName";
        private const string attr_newLine = "newLine";
        private const string attr_splitInterval = "splitInterval";

		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
		    string str = session.GetOptionalAttribute(e, "value");
		    if (str == null)
		        str = "";

            bool newLine = session.GetOptionalAttribute(e, attr_newLine) == "true";
            
            string fn = session.GetAttribute(e, attr_fileName);
		    if (string.IsNullOrEmpty(fn))
                throw new CallXmlException("fileName attribute is not specified in <writefile />");

		    // A relative name such as "out.txt" is placed in the folder of the current CallXML
		    // script.
		    if (!Path.IsPathRooted(fn))
		        fn = Path.Combine(session.CurrentRootNodeCallXmlLocationLocalPath, fn);

            string strSplitInterval = session.GetOptionalAttribute(e, attr_splitInterval);
		    if (!string.IsNullOrEmpty(strSplitInterval))
		    {
		        TimeSpan interval = TimeSpanConvertor.TimeSpanFromStr(strSplitInterval);

                // The state is keyed by the resolved base path, so every write to that path uses
                // one current file and one timer.
                var state = session.CallXmlEngine.GetOrCreateWrittenFileState(fn);
		        if (state.CurrentWrittenFileName == null)
		        {
		            fn = AddSuffix(fn, session);
                    state.CurrentWrittenFileName = fn;

                    state.Timer = Stopwatch.StartNew();
		        }
                else
                {
                    // With an interval of 1 minute, a write 90 seconds after the last switch
                    // starts a new file. A write after 30 seconds reuses the current one.
                    if (state.Timer.Elapsed > interval)
                    {
                        fn = AddSuffix(fn, session);
                        state.CurrentWrittenFileName = fn;

                        state.Timer = Stopwatch.StartNew();
                    }
                    else
                    {
                        fn = state.CurrentWrittenFileName;
                    }
                }
		    }
            
            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "writing string to file '{0}': {1}", fn, str);

		    // OpenOrCreate together with the seek to the end appends to the file. FileShare.Read
		    // lets other readers open it during the write.
		    using (FileStream fw = new FileStream(fn, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
		    {
		        long fileLength = fw.Seek(0, SeekOrigin.End);

                // The line break is placed before the text, and only in a non-empty file, so the
                // first line never starts blank.
                if (newLine && fileLength != 0)
		            str = "\r\n" + str;

                // ASCII encoding turns any non-ASCII character into '?'.
                byte[] data = System.Text.Encoding.ASCII.GetBytes(str);
                fw.Write(data, 0, data.Length);
		        fw.Close();
		    }

            var op = new Operation(userCallback) { completedSynchronously = true };
			op.DoCallback();
			return op;
		}

	    /// <summary>
	    /// Inserts the session's current time as yyyyMMdd_HHmmss between the base name and the
	    /// extension. For example, logs\out.txt becomes logs\out_&lt;date&gt;_&lt;time&gt;.txt.
	    /// </summary>
	    private static string AddSuffix(string fn, CallXmlSession s)
	    {
	        DateTime dt = s.DateTimeNow;

            return string.Format("{0}{1}{2}_{3:yyyyMMdd_HHmmss}{4}",
                                    Path.GetDirectoryName(fn), Path.DirectorySeparatorChar, Path.GetFileNameWithoutExtension(fn), dt, Path.GetExtension(fn));
	    }

	    public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
