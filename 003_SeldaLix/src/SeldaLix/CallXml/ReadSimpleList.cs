/*
 * Runs the readsimplelist CallXML action, which reads one value from a named simple list held by
 * the session's job and stores it in the session variable named by the element's var attribute.
 * BeginExecute starts the job's asynchronous read and returns an Operation. The read's callback
 * completes that Operation, either after setting the variable or with the exception the read
 * raised. EndExecute then finishes the Operation. The action only works when the session belongs
 * to a job.
 */
namespace SeldaLix.CallXml
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using SeldaLix;
    using SeldaLix.Softswitch;

    /// <summary>
    /// Action readsimplelist
    /// </summary>
    [ComVisible(false)]
    [CallXmlAction("readsimplelist")]
    public class ReadSimpleList : CallXmlAction
    {
        const string attr_referenceName = "referenceName";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            // The resource check comes ahead of every other step, before any attribute is read or
            // the job is checked.
            session.CallXmlEngine.SSK.SipModule.AssertSufficientResources();

            // Created before the read starts so the read callback can capture and complete it; the
            // same object is what BeginExecute returns.
            Operation op = new Operation(userCallback);

            string varName = session.GetAttribute(e, "var");
            JobViewModel job = session.Job;
            if (job == null)
            {
                throw new CallXmlException("CallXML session must run within Job to execute the 'readsimplelist'");
            }

            string referenceName = session.GetAttribute(e, attr_referenceName);

            // A false return means the job did not start the read; the session is then disposed,
            // but op is still returned to the caller.
            if (!job.BeginReadSimpleList(referenceName, delegate (IAsyncResult readOp2)
            {
                Operation readOp = (Operation)readOp2;
                string value;
                // A read that finished synchronously without error marks op as synchronous too, so
                // the caller sees the same completion mode.
                if (readOp.completedSynchronously && !readOp.HasException)
                {
                    op.completedSynchronously = true;
                    value = job.EndReadSimpleList(readOp);
                    if (Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(LogModule.callxml, (object)session, LogLevel.Debug, (string)"synchronously read value from simple list '{0}': '{1}'", new object[]
                        {
                            referenceName,
                                value
                        });
                    }
                    session.SetVariable(varName, value);
                    op.DoCallback();
                }
                else
                {
                    // On this path a failure from EndReadSimpleList is not thrown inside the
                    // callback but handed to the caller through op.
                    try
                    {
                        value = job.EndReadSimpleList(readOp);
                    }
                    catch (Exception ex)
                    {
                        op.DoCallbackWithException(ex);
                        return;
                    }
                    if (Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(LogModule.callxml, (object)session, LogLevel.Debug, (string)"synchronously read value from simple list '{0}': '{1}'", new object[]
                        {
                            referenceName,
                                value
                        });
                    }
                    session.SetVariable(varName, value);
                    op.DoCallback();
                }
            }))
            {
                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.callxml, (object)session, LogLevel.Debug, (string)"aother request reding list '{0}' is pending. exiting session", new object[]
                    {
                            referenceName
                    });
                }
                session.Dispose();
            }
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            // Finishes the Operation that BeginExecute returned, so it must be given that same
            // result object.
            Operation.End(ar);
        }
    }
}
