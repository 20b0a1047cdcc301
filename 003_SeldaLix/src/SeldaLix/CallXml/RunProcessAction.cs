/*
 * Runs an external program named by the value attribute on a delegate worker thread. It can store
 * the program's standard output and exit code in session variables named by attributes. When the
 * work ends, completion is queued onto the shared processor rather than fired from the worker.
 * Exceptions in the worker go to the operation through OnException instead of escaping the thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [CallXmlAction("runprocess")]
    public class RunProcessAction : CallXmlAction
    {
        const string attr_args = "args";
        const string attr_stdoutput = "stdoutput";
        const string attr_exitcode = "exitcode";
        const string attr_user = "user";
        const string attr_password = "password";
        const string attr_workingdirectory = "workingdirectory";

        public override unsafe IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            // Refused in softswitch mode before any operation exists.
            if (ProductInfo.ProductIsSeldalixSoftswitch)
                throw new InvalidOperationException("runProcess is not allowed in softswitch mode");

            var op = new Operation(userCallback);
            var workThreadProgram = session.GetAttribute(e, "value");

            // Every attribute except value is read inside the worker, not when BeginExecute is
            // called.
            var action = new Action(() => {
                try
                {
                    var p = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            Arguments = session.GetOptionalAttribute(e, attr_args),
                            FileName = workThreadProgram,
                            WorkingDirectory = session.GetOptionalAttribute(e, attr_workingdirectory),
                            CreateNoWindow = true,
                            UserName = session.GetOptionalAttribute(e, attr_user),
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                        }
                    };

                    var password = session.GetOptionalAttribute(e, attr_password);
                    if (password != null)
                    {
                        // Pins the string so that SecureString can copy its characters from a raw
                        // pointer; this is why the method is unsafe.
                        fixed (char* ptr = password)
                            p.StartInfo.Password = new SecureString(ptr, password.Length);
                    }

                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "running process '{0}' with args '{1}'", p.StartInfo.FileName, p.StartInfo.Arguments);
                    p.Start();

                    var standardOutputVariableName = session.GetOptionalAttribute(e, attr_stdoutput);
                    var standardOutput = "";
                    // Redirection was set just above, so output is read here. A failed read leaves
                    // standardOutput empty.
                    if (p.StartInfo.RedirectStandardOutput)
                    {
                        try
                        {
                            standardOutput = p.StandardOutput.ReadToEnd();
                        }
                        catch
                        {
                        }
                    }
                    // Reading all output before waiting stops the child from blocking on a full
                    // pipe while this thread waits for it to exit.
                    p.WaitForExit();

                    if (standardOutputVariableName != null)
                    {
                        session.SetVariable(standardOutputVariableName, standardOutput);
                    }

                    var exitCodeVariableName = session.GetOptionalAttribute(e, attr_exitcode);
                    if (exitCodeVariableName != null)
                    {
                        session.SetVariable(exitCodeVariableName, p.ExitCode.ToString());
                    }

                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "process has exited with code {0}, standard output: '{1}'", p.ExitCode, standardOutput);
                }
                catch (Exception exc)
                {
                    op.OnException(exc);
                }

                // Reached on both the success and exception paths, so the operation completes
                // either way.
                StaticObjects.Processor.Enqueue(() => op.DoCallback(), false);
            });
            // Delegate BeginInvoke runs the body on a thread-pool thread. EndInvoke in the
            // completion ends that asynchronous call.
            action.BeginInvoke(
                    ar => action.EndInvoke(ar),
                    null);

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
