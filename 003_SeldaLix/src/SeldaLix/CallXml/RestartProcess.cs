/*
 * Kills every running process whose executable path equals the "value" attribute, ignoring case,
 * and then starts that file again. Completion is signalled synchronously.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [CallXmlAction("restartprocess")]
    public class RestartProcess : CallXmlAction
    {
        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            var fileName = session.GetAttribute(e, "value");

            using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
            {
                using (ManagementObjectCollection retObjectCollection = searcher.Get())
                {
                    // Joins the .NET process list with WMI Win32_Process by id to get each
                    // executable path. The WMI ProcessId is unboxed as uint before it is converted
                    // to int.
                    var q = from p in Process.GetProcesses()
                            join mo in retObjectCollection.Cast<ManagementObject>()
                              on p.Id equals (int)(uint)mo["ProcessId"]
                            select new
                            {
                                Process = p,
                                Path = (string)mo["ExecutablePath"],
                                CommandLine = (string)mo["CommandLine"],
                            };

                    foreach (var obj in q.ToList())
                    {
                        // Paths that cannot be read are null and skipped. Matching compares whole
                        // paths, so a value that is not a full path matches nothing.
                        if (obj.Path != null && obj.Path.ToLower() == fileName.ToLower())
                        {
                            obj.Process.Kill();
                        }
                    }
                }
            }

            // A failed start is only logged, and the action still completes normally.
            try
            {
                Process.Start(fileName);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, session, "starting process " + fileName, true);
            }

            // The callback runs inline, before BeginExecute returns.
            op.completedSynchronously = true;
            op.DoCallback();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
