/*
 * Reads one row from an ODBC source through a parameterized query and copies its fields into
 * session variables named by the element's var0, var1, ... attributes. The row comes from the
 * engine's ReadNextLineFromDb, which also receives the repeat and reloadOnRepeat settings. When no
 * row comes back, every var-suffixed variable is cleared to an empty string. Both paths finish
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [System.Runtime.InteropServices.ComVisible(false)]
    [CallXmlActionAttribute("readdb")]
    public class ReadDb : CallXmlAction
    {
        const string attr_var_prefix = "var";
        const string attr_odbcConnection = "odbcConnection";
        const string attr_repeat = "repeat";
        const string attr_reloadOnRepeat = "reloadOnRepeat";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            session.CallXmlEngine.SSK.SipModule.AssertSufficientResources();

            Operation op = new Operation(userCallback);
            var parameterValues = new List<string>();
            // The raw value attribute text is preferred, and session.GetAttribute is consulted
            // only when that attribute is absent. Values drawn out of the query are collected into
            // parameterValues and passed along with the command.
            string sqlRequest = RequestDbAction.ToParameterizedCommand(session, e.Attribute("value")?.Value ?? session.GetAttribute(e, "value"), true, parameterValues);

            string odbcConnection = session.GetAttribute(e, attr_odbcConnection);
            // reloadOnRepeat is on only for the exact lowercase string true; True or 1 counts as
            // off.
            string[] array = session.CallXmlEngine.ReadNextLineFromDb(
                odbcConnection,
                sqlRequest,
                parameterValues.ToArray(),
                session.GetOptionalAttribute(e, attr_repeat),
                session.GetOptionalAttribute(e, attr_reloadOnRepeat) =="true");
            if (array != null)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    var fieldValue = array[i];

                    if (Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "read DB field index = {0}, value = '{1}'",
                            i,
                            fieldValue);
                    }

                    // Field index i maps to attribute var{i}, so field 2 goes to the variable
                    // named in var2. Fields without a matching attribute are skipped.
                    string fieldVarName = session.GetOptionalAttribute(e, attr_var_prefix+ i.ToString());
                    if (fieldVarName != null)
                    {
                        session.SetVariable(fieldVarName, fieldValue);
                    }
                }

                op.completedSynchronously = true;
                op.DoCallback();
            }
            else
            {
                // With no row, the variables are cleared rather than left holding values from an
                // earlier read.
                foreach (var varName in session.GetSuffixIndexedAttributesArray(e, attr_var_prefix))
                {
                    session.SetVariable(varName, "");
                }

                op.completedSynchronously = true;
                op.DoCallback();
            }

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

    }
}
