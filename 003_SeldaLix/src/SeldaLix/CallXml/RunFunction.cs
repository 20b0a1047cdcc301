/*
 * Calls a named function element. One parameter object is built for each attribute the function
 * declares, the function's child nodes run as a nested execution, and output values are then
 * copied back into the caller's variables. FunctionParameter turns each declaration ("in",
 * "in;default" or "out") into a value, taking it from the matching attribute on the calling
 * runfunction element. While the body runs, the session's CurrentFunctionParameters holds these
 * parameters keyed by lowercase name. The previous dictionary is restored in the completion
 * callback.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    /// <summary>
    /// Resolves one declared parameter against the caller's attributes, and throws a
    /// CallXmlException when a required input is missing or the declaration type is unknown.
    /// </summary>
    public class FunctionParameter
    {
        public FunctionParameter(string functionName, XAttribute functionNodeParamAttribute, 
            XElement runFunctionXElement, CallXmlSession session)
        {
            // Lowercased so that it matches the lowercased local names of the caller's attributes
            // and works as the dictionary key.
            Name = functionNodeParamAttribute.Name.ToString().ToLower();

            var str = functionNodeParamAttribute.Value;

            var matchingRunFunctionParamAttr = (from x in runFunctionXElement.Attributes()
                                                where (x.Name.LocalName.ToLower() == Name)
                                                select x).FirstOrDefault();

            // Any declaration beginning with "in" is an input. For example, "in" makes the
            // caller's attribute required, while "in;5" makes "5" the default.
            if (str.StartsWith("in"))
            {
                var semicolPos = str.IndexOf(';');
                if (semicolPos == -1)
                {
                    if (matchingRunFunctionParamAttr == null)
                        throw new CallXmlException(String.Format("parameter '{0}' is not found to call function '{1}'", Name, functionName));

                    // The caller's value goes through ProcessAttributeValue.
                    Value = session.ProcessAttributeValue(matchingRunFunctionParamAttr.Value);
                }
                else
                {
                    if (matchingRunFunctionParamAttr != null)
                    {
                        Value = session.ProcessAttributeValue(matchingRunFunctionParamAttr.Value);
                    }
                    else
                    {
                        // The default text after the first semicolon is used verbatim, without
                        // ProcessAttributeValue.
                        Value = str.Substring(semicolPos + 1);
                    }
                }
            }
            else if (str == "out")
            {
                if (matchingRunFunctionParamAttr != null)
                    OutVarName = matchingRunFunctionParamAttr.Value;
            }
            else
                throw new CallXmlException(String.Format(
                    "invalid function parameter type: '{0}'. Parameter: '{1}'. Function: '{2}'", str, Name, functionName));
        }

        public string Name { get; private set; }
        /// <summary>
        /// Publicly settable, so it can change while the body runs. For out parameters, the final
        /// value is the one copied back.
        /// </summary>
        public string Value { get; set; }
        public string OutVarName { get; private set; }
    }

    [CallXmlAction("runfunction")]
    public class RunFunction : CallXmlAction
    {
        const string attr_name = "name";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);

            var functionName = session.GetAttribute(e, attr_name);
            XElement foundFunction;
            // A missing function throws before CurrentFunctionParameters is touched.
            if (!FindFunction(e, functionName, session, out foundFunction))
                throw new CallXmlException(String.Format("cannot find function by name '{0}'", functionName));

            // Every attribute except name becomes a parameter. Building the list here raises any
            // missing-input or bad-type error before the body starts.
            var parameters = 
                    (from x in foundFunction.Attributes()
                    where x.Name != attr_name
                    select new FunctionParameter(functionName.ToLower(), x, e, session))
                .ToList();

            // Saved so that a nested runfunction can put the outer function's parameters back when
            // it ends.
            var savedCurrentFunctionParameters = session.CurrentFunctionParameters;
            // ToDictionary throws on duplicate keys. For example, declarations named A and a both
            // become "a".
            session.CurrentFunctionParameters = (from x in parameters select x).ToDictionary(x => x.Name, x => x);

            // Only parameters without an output variable are logged before the call, joined as
            // "x=1;y=2".
            var strParameters = String.Join(";", (
                from x in parameters
                where x.OutVarName == null
                select String.Format("{0}={1}", x.Name, x.Value)).ToArray());

            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug,
                "Executing function '{0}' with parameters {1}", functionName, strParameters);

            // Completion of the function body arrives in this lambda. The lambda may run before
            // ExecuteNodes returns, which the completedSynchronously check below detects.
            session.ExecuteNodes(
                foundFunction, 
                session.CurrentRootNodeCallXmlLocationLocalPath,
                ar =>
                {
                    var innerXmlOperation = (Operation)ar;
                    session.EndExecuteNodes(ar);
                    // Passes inline completion of the body on to this operation.
                    if (innerXmlOperation.completedSynchronously)
                        op.completedSynchronously = true;

                    // Puts back the dictionary that was active before this call.
                    session.CurrentFunctionParameters = savedCurrentFunctionParameters;

                    var strParameters2 = String.Join(";", (
                        from x in parameters
                        where x.OutVarName != null
                        select String.Format("{0}={1}", x.Name, x.Value)).ToArray());

                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug,
                        "Executed function '{0}': {1}", functionName, strParameters2);                    

                    // Each out value is passed to SetVariable as it stands, including null when
                    // the body never set it.
                    foreach (var x in parameters)
                    {
                        if (x.OutVarName != null)
                            session.SetVariable(x.OutVarName, x.Value);
                    }

                    op.DoCallback();
                });

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Search order: the session's loaded-functions table first, then the function elements
        /// among the current node's siblings, then those among each ancestor's siblings. It returns
        /// false once a node without a parent is reached. For example, runfunction inside an if
        /// inside the root checks the if's siblings next.
        /// </summary>
        static bool FindFunction(XElement currentNode, string functionName, CallXmlSession session, out XElement functionElement)
        {
            if (session.LoadedFunctionsByName.TryGetValue(functionName, out functionElement))
                return true;

            if (currentNode == null || currentNode.Parent == null)
                return false;

            foreach (var xelem in currentNode.Parent.Elements())
            {
                // The string converts to an XName with no namespace, so only un-namespaced
                // function elements match.
                if (xelem.Name != "function")
                    continue;

                var functionNameAttr = session.GetOptionalAttribute(xelem, attr_name);
                // Exact, case-sensitive match on the name attribute.
                if (functionNameAttr == functionName)
                {
                    functionElement = xelem;
                    return true;
                }
            }

            return FindFunction(currentNode.Parent, functionName, session, out functionElement);
        }
    }
}
