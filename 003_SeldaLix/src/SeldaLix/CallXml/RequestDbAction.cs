/*
 * Runs the "requestdb" CallXml action. It picks SQL Server or ODBC by which connection attribute
 * is present and turns each $name; reference in the command into a bound parameter. The query runs
 * on a background delegate, and the first row's fields are copied into session variables named by
 * the var0, var1, ... attributes. The operation is completed by queueing its callback on
 * StaticObjects.Processor. A static counter of pending requests is kept only for the debug log.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SeldaLix.CallXml
{
    [CallXmlAction("requestdb")]
    public class RequestDbAction : CallXmlAction
    {
        const string attr_odbcConnection = "odbcConnection";
        const string attr_connection = "connection";
        const string attr_command = "command";
        const string attr_var_prefix = "var";
        /// <summary>
        /// Shared by all sessions and worker threads, so it is only changed through Interlocked.
        /// </summary>
        static int _numberOfSqlRequests;

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            var odbc = false;
            var connectionStr = session.GetOptionalAttribute(e, attr_connection);
            // With no "connection" attribute the ODBC path is chosen. The connection string comes
            // from "odbcConnection", then from the CDR ODBC setting, and the action throws if both
            // are empty.
            if (connectionStr == null)
            {
                connectionStr = session.GetOptionalAttribute(e, attr_odbcConnection);
                odbc = true;

                if (string.IsNullOrEmpty(connectionStr))
                    connectionStr = StaticObjects.GetSettingsStringValue(SettingsNames.CdrOdbcConnectionString);

                if (string.IsNullOrEmpty(connectionStr))
                    throw new CallXmlException("no connection string specified for 'requestdb'");
            }

            var parameterValues = new List<string>();
            // The SQL text comes from the "command" attribute, or from the element's own text when
            // that attribute is absent.
            var command = ToParameterizedCommand(session, e.Attribute(attr_command)?.Value ?? e.Value, odbc, parameterValues);

            // Only this masked copy is ever logged; the real string is used solely to open the
            // connection.
            var connectionStrForLog = HideConnectionStringSecrets(connectionStr, odbc);

            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug,
                ">> RequestDbAction.BeginExecute('{0}', '{1}', odbc={2})  number of pending SQL requests = {3}",
                command, connectionStrForLog, odbc, _numberOfSqlRequests);

            // Incremented after the log line, so the logged count excludes this request. The
            // decrement happens in the finally blocks below.
            Interlocked.Increment(ref _numberOfSqlRequests);

            // Runs on a thread-pool thread. Any exception inside it is handed to the operation
            // instead of escaping the worker.
            var action = new Action(() => {
                try
                {
                    if (odbc)
                    {
                        var conn = GetOdbcConnection(connectionStr);
                        var cmd = new OdbcCommand(command)
                                {
                                    CommandType = System.Data.CommandType.Text,
                                    Connection = conn
                                };
                        // OdbcCommand binds parameters by position, so adding them in
                        // parameterValues order is what matches each ? placeholder. The @p names
                        // matter only on the SqlClient path.
                        for (int i = 0; i < parameterValues.Count; i++)
                            cmd.Parameters.AddWithValue("@p" + i, parameterValues[i]);

                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "  RequestDbAction.BeginExecute('{0}', '{1}'): opening connection", command, connectionStrForLog);
                        conn.Open();
                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "  RequestDbAction.BeginExecute('{0}', '{1}'): opened connection", command, connectionStrForLog);

                        try
                        {
                            var reader = cmd.ExecuteReader();
                            // Only the first row is read. Field i goes to the variable named by
                            // attribute "var" + i, and fields without such an attribute are
                            // skipped.
                            if (reader.Read())
                            {
                                for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                                {
                                    var value = reader[fieldIndex].ToString();
                                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "ODBC server returned field index = {0}, value = '{1}'", fieldIndex, value);

                                    var varName = session.GetOptionalAttribute(e, attr_var_prefix + fieldIndex.ToString());
                                    if (varName != null)
                                        session.SetVariable(varName, value);
                                }
                            }
                            else
                            {
                                // With no rows, var0, var1, ... are set to empty until the first
                                // missing index. With var0, var1 and var3 set, var3 keeps its old
                                // value.
                                var varNumber = 0;
                                while (true)
                                {
                                    var varName = session.GetOptionalAttribute(e, attr_var_prefix + varNumber.ToString());
                                    if (varName == null)
                                        break;
                                    session.SetVariable(varName, "");
                                    varNumber++;
                                }
                            }

                            // The callback is queued on the shared processor rather than run on
                            // this worker thread, and this happens before the finally closes the
                            // connection.
                            StaticObjects.Processor.Enqueue(() => op.DoCallback(), false);
                        }
                        finally
                        {
                            ReleaseOdbcConnection(conn);
                            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "  RequestDbAction.BeginExecute('{0}', '{1}'): released connection", command, connectionStrForLog);
                            Interlocked.Decrement(ref _numberOfSqlRequests);
                        }
                    }
                    else
                    {
                        // Mirrors the ODBC branch, using SqlClient and named @p parameters.
                        var conn = GetSqlConnection(connectionStr);
                        var cmd = new SqlCommand(command)
                                {
                                    CommandType = System.Data.CommandType.Text,
                                    Connection = conn
                                };
                        for (int i = 0; i < parameterValues.Count; i++)
                            cmd.Parameters.AddWithValue("@p" + i, parameterValues[i]);

                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "  RequestDbAction.BeginExecute('{0}', '{1}'): opening connection", command, connectionStrForLog);
                        conn.Open();
                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "  RequestDbAction.BeginExecute('{0}', '{1}'): opened connection", command, connectionStrForLog);

                        try
                        {
                            var reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                                {
                                    var value = reader[fieldIndex].ToString();
                                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "SQL server returned field index = {0}, value = '{1}'", fieldIndex, value);

                                    var varName = session.GetOptionalAttribute(e, attr_var_prefix + fieldIndex.ToString());
                                    if (varName != null)
                                        session.SetVariable(varName, value);
                                }
                            }
                            else
                            {
                                var varNumber = 0;
                                while (true)
                                {
                                    var varName = session.GetOptionalAttribute(e, attr_var_prefix + varNumber.ToString());
                                    if (varName == null)
                                        break;
                                    session.SetVariable(varName, "");
                                    varNumber++;
                                }
                            }

                            StaticObjects.Processor.Enqueue(() => op.DoCallback(), false);
                        }
                        finally
                        {
                            ReleaseSqlConnection(conn);
                            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "  RequestDbAction.BeginExecute('{0}', '{1}'): released connection", command, connectionStrForLog);
                            Interlocked.Decrement(ref _numberOfSqlRequests);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Failures from opening, executing or reading complete the operation with that
                    // exception through the same processor queue.
                    StaticObjects.Processor.Enqueue(() => op.DoCallbackWithException(exc), false);
                }
            });
            // EndInvoke in the completion callback finishes the asynchronous delegate call.
            action.BeginInvoke(
                    ar => action.EndInvoke(ar),
                    null);

            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug,
                "<< RequestDbAction.BeginExecute()");

            // Returned before the query finishes. Completion is signalled later through the
            // operation's callback.
            return op;
        }

        /// <summary>
        /// Each variable ($name; or '$name;') of the command becomes a parameter (? for ODBC, @p0,
        /// @p1, ... else) whose value is added to parameterValues, so no value is run as SQL text.
        /// </summary>
        internal static string ToParameterizedCommand(CallXmlSession session, string command, bool odbc, List<string> parameterValues)
        {
            // The quoted form '$name;' is tried first, so its quotes are dropped with it and no
            // quoted placeholder remains. For SQL, "WHERE id='$a;' AND x=$b;" becomes "WHERE
            // id=@p0 AND x=@p1". A repeated variable yields a separate parameter each time.
            return Regex.Replace(command, @"'\$([^;'\s]+);'|\$([^;'\s]+);", m =>
            {
                // The value is whatever the session's attribute processing gives for "$name;".
                parameterValues.Add(session.ProcessAttributeValue("$" + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) + ";"));
                // Count - 1 is the index of the value just added, so placeholder numbers follow
                // the order of the list.
                return odbc ? "?" : "@p" + (parameterValues.Count - 1);
            });
        }

        static string HideConnectionStringSecrets(string connectionStr, bool odbc)
        {
            try
            {
                // The builder parses with ODBC rules when odbc is true. Its keys are
                // case-insensitive, so "PWD" and "Password" are masked too.
                var builder = new DbConnectionStringBuilder(odbc) { ConnectionString = connectionStr };
                foreach (var key in new[] { "password", "pwd" })
                {
                    if (builder.ContainsKey(key))
                        builder[key] = "***";
                }
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // A string the builder cannot parse is hidden entirely rather than logged.
                return "***";
            }
        }

        static SqlConnection GetSqlConnection(string connectionStr)
        {
            return new SqlConnection(connectionStr);
        }

        static OdbcConnection GetOdbcConnection(string conn)
        {
            return new OdbcConnection(conn);
        }

        static void ReleaseSqlConnection(SqlConnection conn)
        {
            // Called from the finally after the reader work, so the connection is closed whether
            // reading succeeded or threw.
            conn.Close();
        }

        static void ReleaseOdbcConnection(OdbcConnection conn)
        {
            conn.Close();
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
