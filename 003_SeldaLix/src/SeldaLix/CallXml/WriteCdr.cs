using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.IO.Compression;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Writes result to a custom CDR file.
	/// Use to write call legs or other information for future processing.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("writecdr")]
	public class WriteCdr : CallXmlAction
	{
		private const string attr_header = "header";
        private const string attr_field = "field";
		private const string attr_numeric = "numeric";

		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
		    // "field" takes precedence, and "header" is read only when field is absent.
		    var fieldName = session.GetOptionalAttribute(e, attr_field) ?? session.GetAttribute(e, attr_header);

		    if (string.IsNullOrEmpty(fieldName))
                throw new CallXmlException("header attribute is not specified in <writecdr />");

            // Each flag is true only for the exact lowercase string "true"; "True" counts as
            // false.
            session.SetCustomCdrField(new CustomCdrField
            {
                FieldName            = fieldName,
                FieldValue           = session.GetOptionalAttribute(e, "value"),
                IsNumeric            = (session.GetOptionalAttribute(e, attr_numeric) == "true"),
                QualityIsAscending   = (session.GetOptionalAttribute(e, "qualityIsAscending") == "true") // it's a work around for old CallXML scripts
            });
            // The action completes synchronously, and the script continues within this call.
            var op = new Operation(userCallback) { completedSynchronously = true };
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
