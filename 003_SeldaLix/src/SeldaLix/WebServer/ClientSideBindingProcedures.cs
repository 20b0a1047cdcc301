/*
 * Expands custom self-closing `<s3…/>` placeholder tags inside HTML text into live HTML and inline
 * JavaScript. RenderHtmlPlaceholders cuts each placeholder out of the text and hands it to
 * RenderPlaceholder. RenderPlaceholder parses it as XML and dispatches on the lower-cased tag name
 * to one renderer per element kind. Most renderers work in two modes. When a table row object is
 * given, values come from that row's properties by reflection, and the generated script calls
 * carry the table's id. Without a row, values are resolved through ServerSideBindingProcedures by
 * path, and script calls target "/API/" plus that path. Fresh GUIDs give each rendered control
 * distinct value_/save_ element ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Web;
using System.Xml.Linq;
using System.Reflection;

using SeldaLix.SIP.MvvmLevel.Lib;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// Stateless renderer. The only shared data are the tag-name constants and the script block
    /// prepended once to each page.
    /// </summary>
    internal static class ClientSideBindingProcedures
    {
        /// <summary>
        /// RenderPlaceholder removes this many characters from the start of the lower-cased tag
        /// name. For example, `&lt;s3EditText` becomes "edittext", so every constant below must be
        /// all lower-case to match in the switch.
        /// </summary>
        private const string uiElement_prefix = "s3";
        private const string uiElement_button = "button";
        private const string uiElement_downloadbutton = "downloadbutton";
        private const string uiElement_uploadbutton = "uploadbutton";
        private const string uiElement_refreshButton = "refreshbutton";
        private const string uiElement_editnumber = "editnumber";
        private const string uiElement_edittext = "edittext";
        private const string uiElement_editdatetime = "editdatetime";
        private const string uiElement_checkbox = "checkbox";
        private const string uiElement_dropdown = "dropdown";
        private const string uiElement_callXmlEditor = "callxmleditor";
        private const string uiElement_text = "text";
        private const string uiElement_html = "html";
        private const string uiElement_table = "table";
        private const string uiElement_sstText = "ssttext";
        private const string uiElement_sstLink = "sstlink";

        // -----------------------------------

        public static string GetTableElementIdForHtmlRendering(IDataElementForHtmlTable tableElement)
        {
            // Produces the table id that is embedded in the generated JavaScript calls for table
            // rows.
            string id = tableElement.Id;
            // A null or empty Id gets a fixed marker, so the generated script call still has a
            // non-empty argument.
            if (string.IsNullOrEmpty(id))
                return "__empty__";
            // Slashes become underscores, so "Calls/Active" is emitted as "Calls_Active".
            return id.Replace("/", "_");
        }

        /// <summary>
        /// Turns a property value into HTML-encoded display text. Floating and decimal numbers use
        /// the given format, or "F4" when none is given, with en-US culture. For example, 2.5m with
        /// no format renders as "2.5000", and with format "F1" as "2.5". Dates go through ToWebUi,
        /// and anything else uses ToString.
        /// </summary>
        public static string GetTextValueForHtmlRendering(object propertyValue, string format = null)
        {
            // A null value shows as nothing rather than the word "null" or an error.
            if (propertyValue == null) return "";

            string valueString;

            if (propertyValue is decimal)
                valueString = ((decimal)propertyValue).ToString(format ?? "F4", StaticObjects.CultureInfoEnUs);

            else if (propertyValue is double)
                valueString = ((double)propertyValue).ToString(format ?? "F4", StaticObjects.CultureInfoEnUs);

            else if (propertyValue is float)
                valueString = ((float)propertyValue).ToString(format ?? "F4", StaticObjects.CultureInfoEnUs);

            else if (propertyValue is DateTime)
                valueString = ((DateTime?)(DateTime)propertyValue).ToWebUi();

            else
                valueString = propertyValue.ToString();

            // Encoding happens after every branch, so numbers, dates and arbitrary ToString
            // results are all escaped before they reach the markup.
            valueString = HttpUtility.HtmlEncode(valueString);
            return valueString;
        }

        // -----------------------------------

        static string RenderPlaceholder_button(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            // Button label. When "img" is set, it becomes the image's alt text and the default
            // tooltip.
            string text = (string)e.Attribute("text");
            string confirmation = (string)e.Attribute("confirmation");
            string img = (string)e.Attribute("img");
            // The tooltip falls back to the label when no "tooltip" attribute is present.
            string tooltip = (string)e.Attribute("tooltip") ?? text;
            string command = (string)e.Attribute("command");
            string applyValuesRoot = (string)e.Attribute("applyValuesRoot");

            // With an image, the link shows the picture. Otherwise it shows the plain label text,
            // which is not encoded here.
            var text_Html = !string.IsNullOrEmpty(img) ? string.Format("<img src='{0}' alt='{1}' />", img, text) : text;

            // if button is in refreshable timer
            var refreshPageAfter = (string)e.Attribute("refreshPageAfter");

            var s = new StringBuilder();
            // This GUID is the anchor id and also the base of the "_status" span id added below.
            // The click handler receives the same id as its first argument.
            var id = Guid.NewGuid().ToString();

            // A button inside a table row calls the table variant of the click handler, which is
            // identified by command name and table id instead of an API URL.
            if (tableElement_IfInsideTable != null)
            {
                // Both defaults are the JavaScript literal false. Argument {3} is emitted without
                // quotes, so these attributes must be valid script literals.
                var refreshTable = (string)e.Attribute("refreshTable") ?? "false";
                var refreshPage = (string)e.Attribute("refreshPage") ?? "false";

                // Format argument order: 0 label HTML, 1 id, 2 command, 3 refreshTable, 4 table
                // id, 5 tooltip, 6 confirmation, 7 refreshPage, 8 refreshPageAfter.
                s.AppendFormat("<a id=\"{1}\" href=\"javascript:s3_buttonClickedInTable('{1}', '{2}', {3}, '{4}', '{6}', '{7}', '{8}');\" title=\"{5}\" >{0}</a>",
                    text_Html,
                    id,
                    command,
                    refreshTable,
                    GetTableElementIdForHtmlRendering(tableElement_IfInsideTable),
                    tooltip,
                    confirmation,
                    refreshPage,
                    refreshPageAfter);
            }
            else
            {
                // The page-level button posts to an API URL built from the command, with the
                // optional parameter appended as a query value.
                var commandParameter = (string)e.Attribute("commandParameter");
                var refresh = (string)e.Attribute("refresh");
                // refreshPage is emitted unquoted as {4}, so it must be a script literal. The
                // "refresh" attribute is passed as a quoted string.
                var refreshPage = (string)e.Attribute("refreshPage") ?? "false";
                var apiPrefix = "/API/";

                // Example: command "Restart" with commandParameter "a b" yields
                // "/API/Restart?commandParameter=a+b". applyValuesRoot is stored as an attribute
                // on the anchor, where the client script can read it.
                s.AppendFormat("<a id='{5}' href=\"javascript:s3_buttonClicked('{5}', '{1}{2}?commandParameter={6}', '{3}', {4}, '{9}', '{10}');\" title=\"{7}\" applyValuesRoot=\"{8}\">{0}</a>", 
                    text_Html,
                    apiPrefix,
                    command,
                    refresh,
                    refreshPage,
                    id,
                    HttpUtility.UrlEncode(commandParameter),
                    tooltip,
                    applyValuesRoot,
                    confirmation,
                    refreshPageAfter);
            }

            // Each button is followed by a span whose id is the anchor id plus "_status", so the
            // client script can find it from the id it receives on click.
            s.AppendFormat(" <span id='{0}_status' ></span>", id);

            return s.ToString();
        }

        /// <summary>
        /// Renders a link that asks the client to download from a source. Inside a table, the link
        /// identifies the source by table id. On a page, it uses an API URL.
        /// </summary>
        static string RenderPlaceholder_downloadButton(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            string text = (string)e.Attribute("text");
            string source = (string)e.Attribute("source");
            string fileName = (string)e.Attribute("fileName");

            if (tableElement_IfInsideTable != null)
            {
                // The anchor gets an id only in the table variant, because the table download
                // function receives it as its first argument.
                var id = Guid.NewGuid().ToString();
                return string.Format("<a id='{1}' href=\"javascript:s3_executeWebApiGet_download_inTable('{1}', '{2}', '{3}', '{4}');\">{0}</a>",
                    text, id, GetTableElementIdForHtmlRendering(tableElement_IfInsideTable), source, fileName);
            }
            else
            {
                var apiPrefix = "/API/";
                // Single quotes in the file name are escaped for the JavaScript string, so
                // "O'Brien.csv" is emitted as O\'Brien.csv.
                return string.Format("<a href=\"javascript:s3_executeWebApiGet_download('{1}{2}', '{3}');\">{0}</a>", 
                    text, apiPrefix, source, fileName.Replace("'", @"\'"));
            }
        }

        /// <summary>
        /// Renders a file-upload form followed by a script call that wires it up on the client.
        /// Three separate GUIDs identify the form, the file input and the submit button, and they
        /// are passed in that order.
        /// </summary>
        static string RenderPlaceholder_uploadButton(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            string path = (string)e.Attribute("path");
            string text = (string)e.Attribute("text");
            // Only the exact string "true" allows selecting several files, which adds the multiple
            // attribute to the input.
            bool multiple = (string)e.Attribute("multiple") == "true";

            // is tableElement_IfInsideTable == null, apply it to whole page (for all rows in table)

            var apiPrefix = "/API/";

            // The table variant passes the path without the "/API/" prefix, together with the
            // row's Id.
            if (tableElement_IfInsideTable != null)
                return string.Format(
                    "<form id='{2}' action='xxx' method='POST'>" +
                    "<input type='file' id='{3}' name='files[]'{6} />" +
                    "<button type='submit' id='{4}'>{0}</button>" +
                    "</form>" +
                    "<script type='text/javascript'>" +
                    "  s3_initializeFileUploader_inTable('{1}', '{2}', '{3}', '{4}', '{5}');" +
                    "</script>",
                    text, path, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), tableElement_IfInsideTable.Id, multiple ? " multiple" : "");
            else
            {
                // if button is in refreshable timer
                var refreshPage = (string)e.Attribute("refreshPage") == "true";

                // The page variant prefixes the path with "/API/" and passes refreshPage as an
                // unquoted script boolean.
                return string.Format(
                    "<form id='{2}' action='xxx' method='POST'>" +
                    "<input type='file' id='{3}' name='files[]'{6} />" +
                    "<button type='submit' id='{4}'>{0}</button>" +
                    "</form>" +
                    "<script type='text/javascript'>" +
                    "  s3_initializeFileUploader('{1}', '{2}', '{3}', '{4}', {5});" +
                    "</script>",
                    text, apiPrefix + path, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), refreshPage ? "true" : "false", multiple ? " multiple" : "");
            }
        }

        /// <summary>
        /// Every attribute of the element is ignored, so this always emits the same link.
        /// </summary>
        static string RenderPlaceholder_refreshButton(XElement e)
        {
            return "<a href='javascript:s3_refreshPage();' >refresh</a>";
        }

        /// <summary>
        /// Reads a public property by name through reflection. It never throws: a missing property
        /// or a failing getter is logged, and the method returns the text "error: " plus the
        /// message, so the cell shows the problem instead of breaking the whole table.
        /// </summary>
        private static object GetPropertyValue_HandleException(string propertyName, object obj)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propertyName);
                // A missing property is turned into an exception here, so it goes through the same
                // logging and error-text path as getter failures.
                if (pi == null) throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", propertyName, obj.GetType()));
                return pi.GetValue(obj, new object[0]);
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, obj, null, true);
                return "error: " + ex.Message;
            }
        }

        /// <summary>
        /// Renders read-only text. A row property is read for tables. For pages, a path is resolved
        /// and the text can be refreshed periodically from the API.
        /// </summary>
        static string RenderPlaceholder_text(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            // - table: `<s3Text value="Data1" />`
            // - page: `<s3Text value="/Details/Data2" />`

            if (tableElement_IfInsideTable != null)
            {
                // Inside a table, "value" is a property name on the row object, not a path.
                var value = (string)e.Attribute("value");

                // make collapseable text, if 'collapseMultiline' is set.
                if ((string)e.Attribute("collapseMultiline") == "true")
                {
                    // The result may be the "error: …" text from the helper. That text is then
                    // split like any other value.
                    var fullTextOrExceptionString = Convert.ToString(GetPropertyValue_HandleException(value, tableElement_IfInsideTable));
                    // Only the first line break matters. The first line is shown and everything
                    // after it goes into the collapsible part.
                    var newLineIndex = fullTextOrExceptionString.IndexOf('\n');

                    // continue only if new-line exists
                    if (newLineIndex != -1)
                    {
                        // The cut stops one character before the line break. For "a\r\nb\nc", the
                        // index is 2, so the short text is "a" and the remaining text is "b\nc".
                        var shortText = fullTextOrExceptionString.Substring(0, newLineIndex - 1);
                        var remainingText = fullTextOrExceptionString.Substring(newLineIndex + 1);

                        var short_textForHtmlRendering = GetTextValueForHtmlRendering(shortText);
                        // Remaining line breaks become <br/> after encoding, so they are not
                        // escaped. "b\nc" renders as b<br/>c.
                        var remaining_textForHtmlRendering = GetTextValueForHtmlRendering(remainingText)?.Replace("\n", "<br/>");

                        // Clicking the "..." span toggles the hidden inner div through
                        // s3_ExpandCollapseInnerDiv on its parent.
                        return "<div style='word-wrap: break-word' >" + short_textForHtmlRendering + "<span title='click to expand or collapse' onclick='s3_ExpandCollapseInnerDiv(this.parentNode);' style='cursor: pointer'>...</span><div style='display: none'>" + remaining_textForHtmlRendering + "</div></div>";
                    }
                }

                // This path is also used when collapseMultiline is set but the text has no line
                // break.
                var value2 = GetPropertyValue_HandleException(value, tableElement_IfInsideTable);
                var width = (string)e.Attribute("width");

                // The optional width is appended to the inline style, for example width="100px"
                // gives "width: 100px".
                return string.Format("<span style='word-wrap: break-word; {1}'>{0}</span>", GetTextValueForHtmlRendering(value2), width != null ? "width: " + width : "");
            }
            else
            {
                var value = (string)e.Attribute("value");
                var apiPrefix = "/API/";
                // The client refresh uses the API form of the same path, for example
                // "/Details/Data2" becomes "/API//Details/Data2".
                var valueApiUrl = apiPrefix + value;

                var width = (string)e.Attribute("width");

                // The span needs a stable id so the refresh script can replace its content later.
                var id = Guid.NewGuid().ToString();

                // The initial text is rendered on the server, so the span has content before any
                // timer fires.
                var value2 = ServerSideBindingProcedures.GetPropertyValueByUrl(value);

                var refreshOnTimerS = (string)e.Attribute("refreshOnTimerS");

                // refreshOnTimerS is passed through as a string. When it is absent, the argument
                // is an empty string.
                return string.Format("<span style='word-wrap: break-word; {1}' id='{2}'>{0}</span><script language='javascript'>s3_setupRefreshOnTimerForText('{2}', '{3}', '{4}');</script>", 
                    GetTextValueForHtmlRendering(value2),
                    width != null ? "width: " + width : "",
                    id,
                    valueApiUrl,
                    refreshOnTimerS);
            }
        }

        /// <summary>
        /// Emits a property value as raw HTML without encoding, so the value itself must be markup.
        /// </summary>
        static string RenderPlaceholder_html(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            // - table: `<s3Html value="Data1" />`
            // - page: `<s3Html value="/Details/Data2" />`

            if (tableElement_IfInsideTable != null)
            {
                var value = (string)e.Attribute("value");

                // Reflection is used directly here, without the error-text helper. A missing
                // property throws, and RenderPlaceholder turns that into a red error span.
                var pi = tableElement_IfInsideTable.GetType().GetProperty(value);
                if (pi == null) throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", value, tableElement_IfInsideTable.GetType()));

                return pi.GetValue(tableElement_IfInsideTable, new object[0]).ToString(); // no html-encoding
            }
            else
            {
                var value = ServerSideBindingProcedures.GetPropertyValueByUrl((string)e.Attribute("value"));
                // A null page value renders as nothing.
                if (value == null) return "";

                return value.ToString(); // no html-encoding
            }
        }

        /// <summary>
        /// Numbers share the text editor's markup. The "format" attribute controls how the current
        /// value is shown, for example format="F2" shows 3.14159 as 3.14.
        /// </summary>
        static string RenderPlaceholder_editNumber(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            return RenderPlaceholder_editText(e, tableElement_IfInsideTable);
        }

        /// <summary>
        /// Renders an editable input (single line) or textarea (multi-line). Typing reveals a
        /// hidden "save" link, and clicking it sends the new value. Inside a table, the save call
        /// names the property and the table. On a page, it names the API URL.
        /// </summary>
        static string RenderPlaceholder_editText(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            // examples:
            //
            // - table: `<s3EditText value="Data2" refreshTable="false" width="100" />`
            // - page:  `<s3EditText value="/Details/Data2" />`

            var format = (string)e.Attribute("format"); // if editNumber

            if (tableElement_IfInsideTable != null)
            {
                // Emitted unquoted as a script literal, so the default must be the word false.
                var refreshTable = (string)e.Attribute("refreshTable") ?? "false";

                var value = (string)e.Attribute("value");
                // Uses the helper, so a missing or failing property shows its error text inside
                // the editor instead of failing the row.
                var value2 = GetPropertyValue_HandleException(value, tableElement_IfInsideTable); // instead of .GetValue

                // One GUID links the "value_" editor to its "save_" link.
                var editId = Guid.NewGuid().ToString();

                // Single-line is the default. Only the exact value "false" switches to a textarea.
                var singleLine = (string)e.Attribute("singleLine") != "false"; // default=true

                var width = (string)e.Attribute("width");

                // A single-line input carries its current value in the value attribute. A textarea
                // instead gets the value as element content through format argument 0.
                var type = singleLine ? "type='text' value='" + GetTextValueForHtmlRendering(value2, format) + "'" : "";
                // Pressing Enter (key code 13) in a single-line input saves at once, without
                // clicking the save link.
                var onkeydown = singleLine ? string.Format(@"onkeydown = ""javascript: if (event.keyCode == 13) s3_editText_inTable_save(document.getElementById('value_{0}').value, 'save_{0}', '{1}', '{2}', {3});""", editId, value, GetTableElementIdForHtmlRendering(tableElement_IfInsideTable), refreshTable) : "";

                // Format arguments: 0 textarea content, 1 GUID, 2 property name, 3 table id, 4
                // refreshTable, 5 tag name, 6 type and value attributes, 7 style, 8 key handler.
                return string.Format(
                    @"<{5} {6} id=""value_{1}"" oninput=""document.getElementById('save_{1}').style.display = 'inline';"" {7} {8}>{0}</{5}> " +
                    @"<a id='save_{1}' class='saveButton' style='display: none;' href=""javascript:s3_editText_inTable_save(document.getElementById('value_{1}').value, 'save_{1}', '{2}', '{3}', {4});"">save</a>",
                    singleLine ? "" : GetTextValueForHtmlRendering(value2, format),
                    editId, 
                    value,
                    GetTableElementIdForHtmlRendering(tableElement_IfInsideTable),
                    refreshTable,
                    singleLine ? "input" : "textarea",
                    type,
                    "style='" + (string.IsNullOrEmpty(width) ? "" : "width: " + width) + ";'",
                    onkeydown);
            }
            else
            {
                // On a page, "value" is a path such as "/Details/Data2". The save call posts to
                // "/API/" plus that path.
                var value = (string)e.Attribute("value");
                var width = (string)e.Attribute("width");
                var height = (string)e.Attribute("height");

                // if edit is in refreshable timer
                var refreshPage = (string)e.Attribute("refreshPage") ?? "false";

                // Resolves the current value on the server, so the editor opens pre-filled.
                var value2 = ServerSideBindingProcedures.GetPropertyValueByUrl(value);

                var id = Guid.NewGuid().ToString();

                var singleLine = (string)e.Attribute("singleLine") != "false"; // default=true
                // With applyWithCommand, the editor gets no save link, no input handler and no
                // Enter handler. It only carries applyWithCommand and valueApiUrl attributes,
                // which client code can read to apply the value later.
                var applyWithCommand = (string)e.Attribute("applyWithCommand") == "true";

                var oninput = applyWithCommand ? "" : string.Format(@"oninput=""document.getElementById('save_{0}').style.display = 'inline';""", id);
                // Enter-to-save applies only when the editor is single-line and not applied by a
                // command.
                var onkeydown = applyWithCommand == false && singleLine != false ? string.Format(@"onkeydown = ""javascript: if (event.keyCode == 13) s3_editText_save('{1}', document.getElementById('value_{0}').value, 'save_{0}', '', {2});""", id, "/API/" + value, refreshPage) : "";

                // valueApiUrl stores the raw path without the "/API/" prefix. The save calls add
                // that prefix themselves.
                var result = string.Format("<{4} {5} id='value_{3}' style='{1}; {2}' {6} {9} applyWithCommand='{7}' valueApiUrl='{8}' >{0}</{4}>",
                    singleLine ? "" : GetTextValueForHtmlRendering(value2, format),
                    width != null ? "width: " + width : "",
                    height != null ? "height: " + height : "",
                    id,
                    singleLine ? "input" : "textarea",
                    singleLine ? "type='text' value='" + GetTextValueForHtmlRendering(value2, format) + "'" : "",
                    oninput,
                    applyWithCommand ? "true" : "false",
                    value,
                    onkeydown);

                // The save link exists only when edits are saved directly. In command mode there
                // is nothing to reveal.
                if (applyWithCommand == false)
                {
                    result += string.Format(@"&nbsp;<a id='save_{0}' class='saveButton' style='display: none' href=""javascript:s3_editText_save('{1}', document.getElementById('value_{0}').value, 'save_{0}', '', {2});"">save</a>", id, "/API/" + value, refreshPage);
                }
                return result;
            }
        }

        /// <summary>
        /// Renders a datetime-local editor for a page path. It is used only at page level, because
        /// the property type must come from the path lookup.
        /// </summary>
        static string RenderPlaceholder_editDatetime(XElement e)
        {
            // - page:  `<s3EditDatetime value="/Details/Data6" />`

            var value = (string)e.Attribute("value");

            // if edit is in refreshable timer
            var refreshPage = (string)e.Attribute("refreshPage") ?? "false";

            // Filled by the lookup and used only to choose between the nullable and non-nullable
            // editor.
            PropertyInfo pi;

            // get 'value2' and 'pi'
            var value2 = ServerSideBindingProcedures.GetPropertyValueByUrl(value, out pi);

            // The checkbox_, value_ and save_ ids below all share this GUID, which lets each
            // inline handler find its siblings.
            var id = Guid.NewGuid().ToString(); // this is for all the following `var id`

            // A nullable date gets a checkbox that decides whether a date is set. Unchecking hides
            // the date input, and saving then sends an empty string.
            if (pi.PropertyType == typeof(DateTime?))
            {
                var value2cast = (DateTime?)value2;

                // The {0:yyyy-MM-ddTHH:mm} format matches what datetime-local inputs expect, at
                // minute precision. A null value formats as empty, so the input starts blank and
                // hidden.
                return
                    string.Format(
                        "<input type='checkbox' id='checkbox_{1}' {2} onchange=\"document.getElementById('value_{1}').style.display = document.getElementById('checkbox_{1}').checked ? '' : 'none'; document.getElementById('save_{1}').style.display = 'inline';\" /> " +
                        "<input type='datetime-local' id='value_{1}' value='{0:yyyy-MM-ddTHH:mm}' oninput=\"document.getElementById('save_{1}').style.display = 'inline';\" style='{3}' />",
                        value2,
                        id,
                        value2cast.HasValue ? "checked='true'" : "",
                        value2cast.HasValue ? "" : "display: none"
                    ) +
                    string.Format(
                        @"&nbsp;<a id='save_{0}' class='saveButton' style='display: none' href=""javascript:s3_editText_save('{1}', document.getElementById('checkbox_{0}').checked ? document.getElementById('value_{0}').value : '', 'save_{0}', '', {2});"">save</a>",
                        id,
                        "/API/" + value,
                        refreshPage
                    );
            }
            else
            {
                // For a non-nullable date, there is no checkbox and the input's value is always
                // sent on save.
                return
                    string.Format(
                        "<input type='datetime-local' id='value_{1}' value='{0:yyyy-MM-ddTHH:mm}' oninput=\"document.getElementById('save_{1}').style.display = 'inline';\" />",
                        value2,
                        id
                    ) +
                    string.Format(
                        @"&nbsp;<a id='save_{0}' class='saveButton' style='display: none' href=""javascript:s3_editText_save('{1}', document.getElementById('value_{0}').value, 'save_{0}', '', {2});"">save</a>",
                        id,
                        "/API/" + value,
                        refreshPage
                    );
            }
        }

        /// <summary>
        /// Renders a checkbox bound to a boolean. Changing it reveals a "saving.." span and calls
        /// the save function at once, with no separate save click.
        /// </summary>
        static string RenderPlaceholder_checkBox(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            var id = Guid.NewGuid().ToString();
            // The checkbox element id is "value_" plus the GUID. The status span uses "save_" plus
            // the same GUID.
            var htmlId = "value_" + id;

            // confirm
            var confirmation = (string)e.Attribute("confirmation");
            var confirm = "";
            if (!string.IsNullOrEmpty(confirmation))
            {
                // When a confirmation text is set, the change handler starts with this guard. If
                // the confirm function returns false, the handler returns before anything is shown
                // or saved.
                confirm = string.Format("if (!s3_checkbox_confirm_onchange('{0}', '{1}')) return; ", htmlId, confirmation);
            }

            if (tableElement_IfInsideTable != null)
            {
                var value = (string)e.Attribute("value");

                // Reflection without the error-text helper. A missing property becomes the red
                // error span from RenderPlaceholder.
                var pi = tableElement_IfInsideTable.GetType().GetProperty(value);
                if (pi == null) throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", value, tableElement_IfInsideTable.GetType()));

                var value2 = pi.GetValue(tableElement_IfInsideTable, new object[0]);

                var refreshTable = (string)e.Attribute("refreshTable") ?? "false";
                var refreshPage = (string)e.Attribute("refreshPage") ?? "false";

                // Convert.ToBoolean decides the initial checked state. For example, the string
                // "True" or a non-zero number renders as checked.
                return string.Format(
                    "<input type=\"checkbox\" id=\"value_{1}\" " + 
                    "     onchange=\"{6} document.getElementById('save_{1}').style.display = 'inline'; " +
                    "                 s3_checkBox_inTable_save(document.getElementById('value_{1}').checked, 'save_{1}', '{2}', '{3}', {4}, {5});\"" +
                    "    {0} />" + 
                    "<span id='save_{1}' style='display: none;' >saving..</span>",
                    Convert.ToBoolean(value2) ? "checked='true'" : "",
                    id,
                    value,
                    GetTableElementIdForHtmlRendering(tableElement_IfInsideTable),
                    refreshTable,
                    refreshPage,
                    confirm);
            }
            else
            {
                // A page-level checkbox can also show or hide other elements according to its
                // state.
                var value = (string)e.Attribute("value");
                var width = (string)e.Attribute("width");
                var height = (string)e.Attribute("height");

                // if edit is in refreshable timer
                var refreshPage = (string)e.Attribute("refreshPage") ?? "false";

                // Both id lists are passed through as strings to
                // s3_checkBox_applyCheckedUncheckedVisibility, which gets them both on change and
                // on load.
                var checkedVisibleIds = (string)e.Attribute("checkedVisibleIds");
                var uncheckedVisibleIds = (string)e.Attribute("uncheckedVisibleIds");

                // The bound value is converted to bool here, so non-boolean values must be
                // convertible by Convert.ToBoolean.
                var value2 = Convert.ToBoolean(ServerSideBindingProcedures.GetPropertyValueByUrl(value));

                var applyWithCommand = (string)e.Attribute("applyWithCommand") == "true";

                var apiPrefix = "/API/";

                // Order inside the handler: the confirmation guard, then reveal the status span,
                // then update dependent visibility, then save.
                var onchange = applyWithCommand ? "" : string.Format(@"onchange=""{5} document.getElementById('save_{0}').style.display = 'inline'; s3_checkBox_applyCheckedUncheckedVisibility('value_{0}', '{3}', '{4}');  s3_checkBox_save('{1}', document.getElementById('value_{0}').checked, 'save_{0}', '', {2});"" ", id, apiPrefix + value, refreshPage, checkedVisibleIds, uncheckedVisibleIds, confirm);

                // The delayed script applies the visibility rules 100 ms after rendering, so the
                // dependent elements start out matching the initial checked state.
                var result = string.Format("<input type='checkbox' id='{3}' style='{1}; {2}' {7} {0} applyWithCommand='{6}' valueApiUrl='{8}' />" +
                    "<script type='text/javascript'>" +
                    "  setTimeout(function() {{" +
                    "     s3_checkBox_applyCheckedUncheckedVisibility('{3}', '{4}', '{5}');" +
                    "  }}, 100); </script>",
                    value2 ? "checked='true'" : "",
                    width != null ? "width: " + width : "",
                    height != null ? "height: " + height : "",
                    htmlId,
                    checkedVisibleIds,
                    uncheckedVisibleIds,
                    applyWithCommand ? "true" : "false",
                    onchange,
                    value);

                // In command mode nothing is saved on change, so no status span is added.
                if (applyWithCommand == false)
                {
                    result += string.Format("<span id='save_{0}' style='display: none;'>saving..</span>", id);
                }
                return result;
            }
        }

        /// <summary>
        /// Builds option tags for a select. Each entry that equals the current value (compared as
        /// text) is marked selected.
        /// </summary>
        static string RenderPlaceholder_dropDown_options(List<string> valuesList, object propertyValue)
        {
            var s = new StringBuilder();
            // The current value is compared in its string form, so a number 5 matches the entry
            // "5".
            var selectedStr = Convert.ToString(propertyValue) ?? "";

            var found = false;
            foreach (var x in valuesList)
            {
                // The comparison is case-sensitive: "On" does not select the entry "on".
                var isSelected = string.Compare(x, selectedStr) == 0;

                s.AppendFormat("<option value='{0}' {1}>{0}</option>",
                    HttpUtility.HtmlEncode(x),
                    isSelected ? "selected='selected'" : ""
                );

                if (isSelected) found = true;
            }

            // When no entry matches, the current value is added as a final selected option, so the
            // control never silently shows a different value. For example, entries A and B with
            // the current value C render A, B, then C selected.
            if (!found)
            {
                // add selected option, even if it doesn't exist in X-names list
                s.AppendFormat("<option value='{0}' selected='selected'>{0}</option>",
                    HttpUtility.HtmlEncode(selectedStr)
                );
            }

            return s.ToString();
        }

        /// <summary>
        /// Renders a select filled from one bound collection and bound to another value. Inside a
        /// table, both are row property names. On a page, both are paths.
        /// </summary>
        static string RenderPlaceholder_dropDown(XElement e, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            // examples:
            //
            // - table: `<s3DropDown value="Data3" values="DataLists.TestDataList" refreshTable="false" width="100" />`
            // - page:  `<s3DropDown value="/Details/Data3" values="/TestDataList" />`

            if (tableElement_IfInsideTable != null)
            {
                var value = (string)e.Attribute("value");

                var pi = tableElement_IfInsideTable.GetType().GetProperty(value);
                if (pi == null) throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", value, tableElement_IfInsideTable.GetType()));

                var value2 = pi.GetValue(tableElement_IfInsideTable, new object[0]);

                // get values for dropDown
                var values = (string)e.Attribute("values");
                // The "values" property must return an IEnumerable. Each item is shown through its
                // ToString text.
                var pi2 = tableElement_IfInsideTable.GetType().GetProperty(values);
                if (pi2 == null) throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", value, tableElement_IfInsideTable.GetType()));

                var valuesList = ((System.Collections.IEnumerable)pi2.GetValue(tableElement_IfInsideTable, new object[0])).Cast<object>().Select(x => x.ToString()).ToList();

                var selectOptions_html = RenderPlaceholder_dropDown_options(valuesList, value2);
                
                var width = (string)e.Attribute("width");
                var height = (string)e.Attribute("height");

                var id = Guid.NewGuid().ToString();

                // Emitted unquoted into the save call, so it must be a script literal.
                var refreshTable = (string)e.Attribute("refreshTable") ?? "false";

                // get custom JS code to call on change, if any
                var confirmation = (string)e.Attribute("confirmation");
                var confirm = "";
                if (!string.IsNullOrEmpty(confirmation))
                {
                    // The guard gets only the confirmation text. If it returns false, the change
                    // is neither shown as saving nor saved.
                    confirm = string.Format("if (!s3_dropdown_confirm_onchange('{0}')) return; ", confirmation);
                }

                // Format arguments: 0 options, 1 width, 2 height, 3 GUID, 4 property name, 5 table
                // id, 6 refreshTable, 7 confirmation guard.
                return
                    string.Format("<select id='value_{3}' style='{1}; {2}' " +
                    "     onchange=\"{7} document.getElementById('save_{3}').style.display = 'inline'; " +
                    "                s3_dropDown_inTable_save(document.getElementById('value_{3}').value, 'save_{3}', '{4}', '{5}', {6});\"" +
                    "       >{0}</select>" + 
                    "<span id='save_{3}' style='display: none;'>saving..</span>",
                    selectOptions_html,
                    width != null ? "width: " + width : "",
                    height != null ? "height: " + height : "",
                    id,
                    value,
                    GetTableElementIdForHtmlRendering(tableElement_IfInsideTable),
                    refreshTable,
                    confirm);
            }
            else
            {
                var value = (string)e.Attribute("value");
                var applyWithCommand = (string)e.Attribute("applyWithCommand") == "true";

                var value2 = ServerSideBindingProcedures.GetPropertyValueByUrl(value);

                // get values for dropDown
                var values = (string)e.Attribute("values");
                // A page-level dropdown cannot render without a list source, so a missing "values"
                // attribute fails early. That failure becomes the red error span.
                if (string.IsNullOrEmpty(values)) throw new Exception("'values' is missing in 'dropdown'");

                // The list path is resolved on the server, and its items are turned into strings
                // for option matching.
                var valuesList = ((System.Collections.IEnumerable)ServerSideBindingProcedures.GetPropertyValueByUrl(values)).Cast<object>().Select(x => x.ToString()).ToList();

                var selectOptions_html = RenderPlaceholder_dropDown_options(valuesList, value2);

                var width = (string)e.Attribute("width");
                var height = (string)e.Attribute("height");

                var refreshPage = (string)e.Attribute("refreshPage") ?? "false";

                var id = Guid.NewGuid().ToString();

                var apiPrefix = "/API/";

                // get custom JS code to call on change, if any
                var confirmation = (string)e.Attribute("confirmation");
                var confirm = "";
                if (!string.IsNullOrEmpty(confirmation))
                {
                    confirm = string.Format("if (!s3_dropdown_confirm_onchange('{0}')) return; ", confirmation);
                }

                // In command mode, no onchange handler is emitted. The select carries
                // applyWithCommand and valueApiUrl for client code to read instead.
                var onchange = applyWithCommand ? "" : string.Format(@"onchange=""{3} document.getElementById('save_{0}').style.display = 'inline'; s3_dropDown_save('{1}', document.getElementById('value_{0}').value, 'save_{0}', '', {2});""", id, apiPrefix + value, refreshPage, confirm);

                return
                    string.Format("<select id='value_{3}' style='{1}; {2}' {4} valueApiUrl='{5}' applyWithCommand='{6}'>{0}</select>" +
                    "<span id='save_{3}' style='display: none;'>saving..</span>",
                    selectOptions_html,
                    width != null ? "width: " + width : "",
                    height != null ? "height: " + height : "",
                    id,
                    onchange,
                    value,
                    applyWithCommand ? "true" : "false"
                    );
            }
        }

        /// <summary>
        /// Renders a table bound to a data path. Rows are either rendered on the server now, or
        /// fetched by the client after load. In both cases, periodic refresh from the API URL is
        /// set up.
        /// </summary>
        static string RenderPlaceholder_table(XElement e)
        {
            // example:
            //
            // - page: `<s3Table data="Data" width="500" height="200" verticalScrollBar="false" displayRecordsCount="true" />`

            var data = (string)e.Attribute("data");
            var apiPrefix = "/API/";
            var dataApiUrl = apiPrefix + data;
            var width = (string)e.Attribute("width");
            var height = (string)e.Attribute("height");
            // A scroll bar is added only when a width is given and verticalScrollBar is not
            // "false". For example, width="500" alone gives " overflow-x: scroll;", while no width
            // gives none.
            var verticalScrollBar = (string)e.Attribute("verticalScrollBar") != "false" && !string.IsNullOrEmpty(width);

            // An explicit id lets other markup refer to the table. Without one, a GUID is used.
            var id = (string)e.Attribute("id");
            var displayRecordsCount = (string)e.Attribute("displayRecordsCount") == "true";

            // if edit is in refreshable timer
            var refreshOnTimerS = (string)e.Attribute("refreshOnTimerS");

            if (string.IsNullOrEmpty(id))
                id = Guid.NewGuid().ToString();

            string tbody;
            string onload;
            // Asynchronous loading leaves the body empty and lets s3_getDataForTable fill it.
            // Otherwise the rows are rendered on the server and only the row styles are applied on
            // load.
            if ((string)e.Attribute("loadDataAsynchronously") == "true")
            {
                tbody = "";
                onload = string.Format("s3_getDataForTable('{0}', '{1}', true); s3_setupRefreshOnTimerForTable('{0}', '{1}', '{2}');", id, dataApiUrl, refreshOnTimerS);
            }
            else
            {
                var enumerableForTable = ServerSideBindingProcedures.GetPropertyValueByUrl(data);
                // The server-side rows are produced by GetContentForTable from the enumerable the
                // path resolves to, with the record count included when requested.
                tbody = ServerSideBindingProcedures.GetContentForTable(enumerableForTable, displayRecordsCount);
                onload = string.Format("var table = document.getElementById('{0}'); s3_setTableRowStyles(table); s3_setupRefreshOnTimerForTable('{0}', '{1}', '{2}');", id, dataApiUrl, refreshOnTimerS);
            }

            // The table is wrapped in a div that carries the size and scroll styles. The load
            // script runs right after the table in the markup, so it can find the table by id.
            return
string.Format(
@"<div style='{2}; {3}; {5}'><table id='{0}' dataApiUrl='{1}' displayRecordsCount='{4}'>{7}</table></div><script language='javascript'>{6}</script>",
id,
dataApiUrl,
width != null ? "width: " + width : "",
height != null ? "height: " + height : "",
displayRecordsCount ? "true" : "false",
verticalScrollBar ? " overflow-x: scroll;" : "",
onload,
tbody);
        }

        /// <summary>
        /// Returns the text stored under the given id by HtmlDocParser, inserted as is.
        /// </summary>
        static string RenderPlaceholder_sstText(XElement e)
        {
            var id = (string)e.Attribute("id");

            return HtmlDocParser.GetSoftswitchTutorialHtmlSpanContent(id);
        }

        /// <summary>
        /// Renders a superscript "?" link that opens a help page at the anchor named by id, in a
        /// new tab.
        /// </summary>
        static string RenderPlaceholder_sstLink(XElement e)
        {
            var id = (string)e.Attribute("id");

            var showTooltip = (string)e.Attribute("showTooltip") == "true";

            var tooltip = "view tutorial";
            if (showTooltip)
            {
                // The tooltip sits in a single-quoted title attribute, so apostrophes in the
                // fetched text become &apos; to keep the attribute intact.
                tooltip = HtmlDocParser.GetSoftswitchTutorialHtmlSpanContent(id).Replace("'", "&apos;");
            }

            return string.Format(
@"<sup><a href='{0}#{1}' title='{2}' style='color: #77A; text-decoration: none' target='_blank'>?</a></sup>",
        "http://softswitch-tutorial.example/VoIP/SoftswitchPBX/SoftswitchTutorial.aspx?from=webUi",
        id,
        tooltip);
        }

        /// <summary>
        /// Renders one placeholder tag. Any failure, including XML parse errors and unknown tags,
        /// is logged and returned as a red "error:" span, so one bad tag does not stop the rest of
        /// the page from rendering.
        /// </summary>
        static string RenderPlaceholder(string placeholder, IDataElementForHtmlTable tableElement_IfInsideTable)
        {
            try
            {
                // The placeholder must be well-formed XML on its own, for example `<s3Text
                // value="X" />`. An unquoted attribute fails here.
                var document = XDocument.Parse(placeholder);
                // Matching uses the lower-cased local name with the prefix length removed, so
                // `<s3DropDown …/>` dispatches as "dropdown".
                var command = document.Root.Name.LocalName.ToLower().Substring(uiElement_prefix.Length);

                switch (command)
                {
                    case uiElement_button: return RenderPlaceholder_button(document.Root, tableElement_IfInsideTable);
                    case uiElement_downloadbutton: return RenderPlaceholder_downloadButton(document.Root, tableElement_IfInsideTable);
                    case uiElement_uploadbutton: return RenderPlaceholder_uploadButton(document.Root, tableElement_IfInsideTable);
                    case uiElement_refreshButton: return RenderPlaceholder_refreshButton(document.Root);
                    case uiElement_text: return RenderPlaceholder_text(document.Root, tableElement_IfInsideTable);
                    case uiElement_html: return RenderPlaceholder_html(document.Root, tableElement_IfInsideTable);
                    case uiElement_editnumber: return RenderPlaceholder_editNumber(document.Root, tableElement_IfInsideTable);
                    case uiElement_edittext: return RenderPlaceholder_editText(document.Root, tableElement_IfInsideTable);
                    case uiElement_editdatetime: return RenderPlaceholder_editDatetime(document.Root);
                    case uiElement_checkbox: return RenderPlaceholder_checkBox(document.Root, tableElement_IfInsideTable);
                    case uiElement_dropdown: return RenderPlaceholder_dropDown(document.Root, tableElement_IfInsideTable);
                    case uiElement_callXmlEditor: return CallXmlEditor.Render(document.Root);
                    case uiElement_table: return RenderPlaceholder_table(document.Root);
                    case uiElement_sstText: return RenderPlaceholder_sstText(document.Root);
                    case uiElement_sstLink: return RenderPlaceholder_sstLink(document.Root);
                    default: throw new Exception("unknown tag: " + command);
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, null, null, true);

                // Reflection getter failures arrive wrapped in TargetInvocationException, so the
                // inner exception's message is shown instead of the generic wrapper text.
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;

                return string.Format("<span style='color: red'>error: {0}</span>", ex.Message);
            }
        }

        /// <summary>
        /// Copies the HTML while replacing each placeholder with its rendered markup. Text outside
        /// placeholders is copied unchanged and in order. For example, "a&lt;s3Text value='X'
        /// /&gt;b" becomes "a", then the rendered text, then "b".
        /// </summary>
        public static string RenderHtmlPlaceholders(this string htmlWithPlaceholders, IDataElementForHtmlTable tableElement_IfInsideTable = null, bool withoutCommonJsCode = false)
        {
            var start = 0;

            var r = new StringBuilder();

            // common code
            if (withoutCommonJsCode == false)
            {
                // The shared script block is prepended only for whole pages. Row fragments
                // rendered with a table element omit it, so it is not repeated for every row.
                if (tableElement_IfInsideTable == null) // append commmon js code for pages only
                    r.Append(CommonJsCode);
            }

            while (true)
            {
                // look for next placeholder
                var i = htmlWithPlaceholders.IndexOf("<s3", start);
                // The search for "<s3" is case-sensitive, so a tag written `<S3Text` is left
                // untouched.
                if (i == -1) break;

                // s3 placeholder found
                var j = htmlWithPlaceholders.IndexOf("/>", i);
                // A placeholder must be self-closing. An unclosed one stops rendering with an
                // exception to the caller, not with an inline error span.
                if (j == -1) throw new Exception("XML tag is not closed: " + htmlWithPlaceholders);
                // The closing is the first "/>" after the tag start, so an attribute value
                // containing "/>" would cut the placeholder short.
                j += "/>".Length;

                r.Append(htmlWithPlaceholders.Substring(start, i - start));
                // Only the tag text itself is passed on. The row element is forwarded, so tags
                // inside a table row bind to that row.
                r.Append(RenderPlaceholder(htmlWithPlaceholders.Substring(i, j - i), tableElement_IfInsideTable));

                // Scanning resumes after the placeholder, so rendered output is never searched
                // again for further tags.
                start = j;
            }

            // Whatever follows the last placeholder, or the whole input when there are none, is
            // copied unchanged.
            r.Append(htmlWithPlaceholders.Substring(start));

            return r.ToString();
        }


        // -- common code --

        private static readonly string CommonJsCode = @"<script language=""javascript"">" + WebServer.GetResourceString("CommonCode.js") + "</script>";
    }
}
