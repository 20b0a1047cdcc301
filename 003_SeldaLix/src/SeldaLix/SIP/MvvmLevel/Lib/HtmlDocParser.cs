/*
 * Pulls help text out of HTML and ASPX pages embedded as assembly resources and shapes it for
 * tooltips and documentation views. Each page is read into a static string on first use. The SIP
 * tester and softswitch pages yield single fragments by element id, which ProcessHtmlForTooltips
 * strips of simple markup. The CallXml and settings pages are cut between start and end comment
 * markers, split on each my:CallXmlAction or my:SettingsItem element, and turned into dictionaries
 * of CallXmlActionDoc or SettingsItemDoc keyed by tag or setting name. All parsing is plain
 * substring search, so it depends on the exact text layout of those pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace SeldaLix.SIP.MvvmLevel.Lib
{
    public static class HtmlDocParser
    {
        /// <summary>
        /// A help page embedded in this assembly (named by its path after "component/") as text.
        /// </summary>
        private static string ReadResourceText(string uri)
        {
            // The resource name is the part after "component/": for
            // "SeldaLix.SIP;component/MvvmLevel/Resources/Settings.aspx" the lookup is
            // "MvvmLevel/Resources/Settings.aspx". A null stream means no resource by that name
            // and becomes a FileNotFoundException.
            using (var stream = typeof(HtmlDocParser).Assembly.GetManifestResourceStream(uri.Substring(uri.IndexOf("component/") + "component/".Length)))
            {
                if (stream == null)
                    throw new FileNotFoundException("help page is not found: " + uri);
                var embeddedResourceBytes = new byte[stream.Length];
                stream.Read(embeddedResourceBytes, 0, embeddedResourceBytes.Length);
                // The bytes are decoded as ASCII, so any byte above 127 turns into '?'.
                return Encoding.ASCII.GetString(embeddedResourceBytes);
            }
        }

        /// <summary>
        /// Cache for the SIP tester page; it stays null until a read succeeds.
        /// </summary>
        private static string _sipTesterTutorialHtml;

        /// <summary>
        /// On a failed read, the exception goes to MainViewModel.OnException and an empty string is
        /// returned without caching, so the next access tries the resource again.
        /// </summary>
        private static string SipTesterTutorialHtml
        {
            get
            {
                if (_sipTesterTutorialHtml == null)
                {
                    try
                    {
                        _sipTesterTutorialHtml = ReadResourceText("SeldaLix.SIP;component/MvvmLevel/Resources/SipTesterTutorial.aspx");
                    }
                    catch (Exception exc)
                    {
                        MainViewModel.Instance.OnException(exc);
                        return "";
                    }
                }
                return _sipTesterTutorialHtml;
            }
        }

        private static string _softswitchTutorialHtml;

        /// <summary>
        /// Same caching and failure handling as SipTesterTutorialHtml, for the softswitch page.
        /// </summary>
        private static string SoftswitchTutorialHtml
        {
            get
            {
                if (_softswitchTutorialHtml == null)
                {
                    try
                    {
                        _softswitchTutorialHtml = ReadResourceText("SeldaLix.SIP;component/MvvmLevel/Resources/SoftswitchTutorial.aspx");
                    }
                    catch (Exception exc)
                    {
                        MainViewModel.Instance.OnException(exc);
                        return "";
                    }
                }
                return _softswitchTutorialHtml;
            }
        }

        /// <summary>
        /// Returns the text right after the opening tag carrying id="elementId", up to the first
        /// tag that is not one of AllowedTags. Example: for &lt;p id="x"&gt;Call
        /// &lt;b&gt;now&lt;/b&gt;.&lt;/p&gt; the scan skips &lt;b and &lt;/b, stops at &lt;/p and
        /// hands "Call &lt;b&gt;now&lt;/b&gt;." to ProcessHtmlForTooltips, which gives "Call now.".
        /// </summary>
        public static string GetSipTesterTutorialHtmlContent(string elementId)
        {
            string whatToSearch = "id=\"" + elementId + "\"";
            int idLoc = SipTesterTutorialHtml.IndexOf(whatToSearch);
            // A missing id is reported as a demo event and gives null rather than an exception.
            if (idLoc == -1)
            {
                StaticObjects.SendDemoEvent("error", "help content is not found in siptester.aspx by id = " + elementId);
                return null;
            }
            // The id match sits inside the opening tag, so the next '>' ends that tag and the
            // content starts one character past it.
            int tagBracket2Loc = SipTesterTutorialHtml.IndexOf('>', idLoc);
            if (tagBracket2Loc == -1)
            {
                return null;
            }
            int search2StartIndex = tagBracket2Loc;
            begin:
            int tagBracketLoc2 = -1;
            // Each pass looks for the next '<' from search2StartIndex, and the goto restarts the
            // scan one character past a skipped tag.
            tagBracketLoc2 = SipTesterTutorialHtml.IndexOf('<', search2StartIndex);
            if (tagBracketLoc2 == -1)
            {
                return null;
            }
            // Matching is by prefix on the text after '<', so any tag whose name merely begins
            // with a, b, ul, li or br is skipped too, in opening or closing form.
            foreach (string allowedTag in AllowedTags)
            {
                // The length check keeps Substring from running past the end of the page.
                if (SipTesterTutorialHtml.Length > tagBracketLoc2 + allowedTag.Length && SipTesterTutorialHtml.Substring(tagBracketLoc2 + 1, allowedTag.Length) == allowedTag)
                {
                    search2StartIndex = tagBracketLoc2 + 1;
                    goto begin;
                }
                string allowedTag2 = '/' + allowedTag;
                if (SipTesterTutorialHtml.Length > tagBracketLoc2 + allowedTag2.Length && SipTesterTutorialHtml.Substring(tagBracketLoc2 + 1, allowedTag2.Length) == allowedTag2)
                {
                    search2StartIndex = tagBracketLoc2 + 1;
                    goto begin;
                }
            }

            // The end position is the first '<' left unskipped, so the slice stops just before it.
            return ProcessHtmlForTooltips(SipTesterTutorialHtml.Substring(tagBracket2Loc + 1, tagBracketLoc2 - tagBracket2Loc - 1));
        }

        /// <summary>
        /// Tags allowed inside a fragment; ProcessHtmlForTooltips later removes a, b, ul, li and
        /// &lt;br/&gt; from the result.
        /// </summary>
        private static string[] AllowedTags = new[] { "a", "b", "ul", "li", "br" };

        /// <summary>
        /// Softswitch variant: the content runs to the first "&lt;/span&gt;" after the opening span
        /// tag, so a nested span ends it early. Unlike the SIP tester lookup, every failure throws,
        /// and CRLF line breaks in the result become spaces.
        /// </summary>
        public static string GetSoftswitchTutorialHtmlSpanContent(string spanElementId)
        {
            var needle = "span id=\"" + spanElementId + "\"";
            int idLoc = SoftswitchTutorialHtml.IndexOf(needle);
            if (idLoc == -1)
            {
                throw new Exception("content is not found in softswitch tutorial by id = " + spanElementId);
            }
            int tagBracket2Loc = SoftswitchTutorialHtml.IndexOf('>', idLoc);
            if (tagBracket2Loc == -1)
            {
                throw new Exception("starting tag is corrupt in softswitch tutorial");
            }
            int closingTagIndex = SoftswitchTutorialHtml.IndexOf("</span>", tagBracket2Loc);
            if (closingTagIndex == -1)
            {
                throw new Exception("closing tag is not found in softswitch tutorial");
            }
            return ProcessHtmlForTooltips(SoftswitchTutorialHtml.Substring(tagBracket2Loc + 1, closingTagIndex - tagBracket2Loc - 1), true);
        }


        /// <summary>
        /// Null and empty input pass through unchanged. Otherwise tabs and the listed tags are
        /// removed and the first character is upper-cased, so "\t&lt;b&gt;dial&lt;/b&gt; it"
        /// becomes "Dial it". Only the exact tag forms written below are removed.
        /// </summary>
        private static string ProcessHtmlForTooltips(string r, bool removeLineBreaks = false)
        {
            if (r == null)
            {
                return null;
            }
            if (r == "")
            {
                return "";
            }
            r = r.Replace("\t", "");
            // Removes a run from "<a" through a later '"' followed by '>' on the same line; with
            // the greedy .* the run ends at the last such match on that line.
            r = Regex.Replace(r, @"\<a.*\""W*\>", "", RegexOptions.Compiled);
            r = r.Replace("</a>", "");
            r = r.Replace("<b>", "");
            r = r.Replace("</b>", "");
            r = r.Replace("<ul>", "");
            r = r.Replace("</ul>", "");
            r = r.Replace("<li>", "");
            r = r.Replace("</li>", "");
            r = r.Replace("<br/>", "");
            // Upper-cases the first character of what is left.
            r = r[0].ToString().ToUpper() + r.Substring(1);
            if (removeLineBreaks)
            {
                // Only CRLF pairs are replaced; a lone \n stays.
                r = r.Replace("\r\n", " ");
            }
            return r;
        }

        #region CallXml documentation

        // In order to not pollute start differences from one build to another build iteration we remove server-side comments from siptester.aspx
        private const string CallXmlTutorialAspxStartMarker = "<%--start_callxml_actions--%>";
        private const string CallXmlTutorialAspxEndMarker = "<%--end_callxml_actions--%>";
        private const string CallXmlTutorialAspx_Action = "my:CallXmlAction";
        private const string CallXmlTutorialAspx_TagName = "TagName";
        /// <summary>
        /// Element names that CallXmlActionDoc looks for inside each action's inner text.
        /// </summary>
        private const string CallXmlTutorialAspx_CallXmlActionDescription = "CallXmlActionDescription";
        private const string CallXmlTutorialAspx_CallXmlActionDescriptionEx = "CallXmlActionDescriptionEx";
        private const string CallXmlTutorialAspx_CallXmlActionAttributes = "CallXmlActionAttributes";
        private const string CallXmlTutorialAspx_CallXmlActionExamplePrefix = "CallXmlActionExample"; // SINCE THERE CAN BE > 1 INSTANCE, WILL PARSE A DIFFERENT WAY

        private static string _callXmlTutorialAspx;

        /// <summary>
        /// Loaded once; unlike the tutorial pages, a read failure here propagates to the caller.
        /// </summary>
        private static string CallXmlTutorialAspx
        {
            get
            {
                if (_callXmlTutorialAspx == null)
                {
                    _callXmlTutorialAspx = ReadResourceText("SeldaLix.SIP;component/MvvmLevel/Resources/CallXmlDocumentation.aspx");
                }
                return _callXmlTutorialAspx;
            }
        }

        /// <summary>
        /// Returns the trimmed text between the first &lt;name&gt; and the following &lt;/name&gt;.
        /// It gives null when the start tag is absent and throws when there is no end tag. Matching
        /// is literal, so a start tag with attributes is not found. Example: ("x
        /// &lt;Description&gt; Hi &lt;/Description&gt;", "Description") gives "Hi".
        /// </summary>
        private static string ExtractXmlElementContents(string str, string xmlElementName)
        {
            string startTag = "<" + xmlElementName + ">";
            string endTag = "</" + xmlElementName + ">";
            int idx = str.IndexOf(startTag);
            if (idx == -1)
            {
                return null;
            }
            str = str.Substring(idx + startTag.Length);
            idx = str.IndexOf(endTag);
            if (idx == -1)
            {
                throw new Exception();
            }
            return str.Substring(0, idx).Trim();
        }

        /// <summary>
        /// Returns the trimmed value of the first name="..." in str, or null when absent; a missing
        /// closing quote throws. Example: ("&lt;my:SettingsItem Name=\"A\" Values=\"1|2\"",
        /// "Values") gives "1|2".
        /// </summary>
        private static string ExtractXmlAttribute(string str, string attrName)
        {
            string needle = attrName + "=\"";
            string closeTag = "\"";
            int idx = str.IndexOf(needle);
            if (idx == -1)
            {
                return null;
            }
            str = str.Substring(idx + needle.Length);
            idx = str.IndexOf(closeTag);
            if (idx == -1)
            {
                throw new Exception();
            }
            return str.Substring(0, idx).Trim();
        }

        /// <summary>
        /// Copies aspxStr without any &lt;%-- ... --%&gt; blocks, so "a&lt;%--x--%&gt;b" becomes
        /// "ab"; an unclosed block throws.
        /// </summary>
        private static string RemoveAspxComments(string aspxStr)
        {
            var ret = new StringBuilder();
            int idx = 0;
            while (true)
            {
                int newIdx = aspxStr.IndexOf("<%--", idx);
                if (newIdx == -1)
                {
                    break;
                }
                ret.Append(aspxStr.Substring(idx, newIdx - idx));
                idx = aspxStr.IndexOf("--%>", newIdx);
                if (idx == -1)
                {
                    throw new Exception();
                }
                // Resumes after the closing marker, so the next search and copy start past the
                // comment.
                idx += "--%>".Length;
            }
            ret.Append(aspxStr.Substring(idx));
            return ret.ToString();
        }

        /// <summary>
        /// Filled on the first access of CallXmlDocs.
        /// </summary>
        private static Dictionary<string, CallXmlActionDoc> _callXmlDocs = null;

        /// <summary>
        /// Builds the dictionary on first access from the region between the start and end markers,
        /// and throws if either marker is missing. The dictionary is stored before parsing, so if a
        /// later step throws, following calls get whatever was added up to that point.
        /// </summary>
        public static Dictionary<string, CallXmlActionDoc> CallXmlDocs
        {
            get
            {
                if (_callXmlDocs == null)
                {
                    _callXmlDocs = new Dictionary<string, CallXmlActionDoc>();
                    var str = HtmlDocParser.CallXmlTutorialAspx;
                    var idx = str.IndexOf(CallXmlTutorialAspxStartMarker);
                    if (idx == -1)
                    {
                        throw new Exception();
                    }
                    idx += CallXmlTutorialAspxStartMarker.Length;
                  
                    str = str.Substring(idx);
                    idx = str.IndexOf(CallXmlTutorialAspxEndMarker);
                    if (idx == -1)
                    {
                        throw new Exception();
                    }
                    var actions = str.Substring(0, idx);
                    // Splitting on the opening tag text leaves a leading piece before the first
                    // action; that piece has no closing tag and is passed over by the check below.
                    foreach (var s1 in actions.Split(new string[] { "<my:CallXmlAction" }, StringSplitOptions.None))
                    {
                        idx = s1.IndexOf("</my:CallXmlAction>");
                        if (idx != -1)
                        {
                            // s2 is the action's text up to its closing tag, and s3 is its opening
                            // tag's attribute text up to the first '>'.
                            string s2 = s1.Substring(0, idx);
                            idx = s2.IndexOf('>');
                            string s3 = s2.Substring(0, idx);
                            string tagNameStartMarker = "TagName=\"";
                            // TagName is read from the opening tag only, and a missing attribute
                            // or closing quote throws.
                            idx = s3.IndexOf(tagNameStartMarker);
                            if (idx == -1)
                            {
                                throw new Exception();
                            }
                            string tagName = s3.Substring(idx + tagNameStartMarker.Length);
                            idx = tagName.IndexOf('\"');
                            if (idx == -1)
                            {
                                throw new Exception();
                            }
                            tagName = tagName.Substring(0, idx);
                            string s4 = s2.Substring(idx + 1);
                            // Dictionary.Add throws on a repeated TagName, so each action tag name
                            // must be unique in the page. Server comments are removed from the
                            // inner text before CallXmlActionDoc reads its elements.
                            _callXmlDocs.Add(tagName, new CallXmlActionDoc(tagName, RemoveAspxComments(s4)));
                        }
                    }
                }
                return _callXmlDocs;
            }
        }
        /// <summary>
        /// One attribute line from an action's Attributes block, expected to look like
        /// "&lt;b&gt;name&lt;/b&gt; (optional) - text".
        /// </summary>
        public class ParsedCallXmlActionAttribute
        {
            public const string nameStartMarker = "<b>";
            public string Name { get; private set; }
            public string Optionality { get; private set; }
            public string Description { get; private set; }

            public List<string> ExtraLines { get; private set; }

            /// <summary>
            /// Example: "&lt;b&gt;timeout&lt;/b&gt; (optional) - seconds to wait" gives Name
            /// "timeout", Optionality "optional" and Description "seconds to wait". Name assumes
            /// the line starts with &lt;b&gt;, which ParsedAttributes checks. Optionality stays
            /// null without a '(', and after one the dash is searched only in the text past it. A
            /// missing &lt;/b&gt;, ')' or '-' throws.
            /// </summary>
            public ParsedCallXmlActionAttribute(string str)
            {
                var nameEndMarker = "</b>";
                var dash = "-";
                int idx = str.IndexOf(nameEndMarker);
                if (idx == -1)
                {
                    throw new Exception();
                }
                Name = str.Substring(nameStartMarker.Length, idx - nameStartMarker.Length);                

                idx = str.IndexOf('(');
                if (idx != -1)
                {
                    str = str.Substring(idx + 1);
                    idx = str.IndexOf(')');
                    if (idx == -1)
                    {
                        throw new Exception();
                    }
                    Optionality = str.Substring(0, idx);
                }

                idx = str.IndexOf(dash);
                if (idx == -1)
                {
                    throw new Exception();
                }
                str = str.Substring(idx + dash.Length);
                Description = str.Trim();
                // Continuation lines are added later through AppendLine.
                ExtraLines = new List<string>();
            }

            public void AppendLine(string str)
            {
                ExtraLines.Add(str);
            }
        }
        /// <summary>
        /// Documentation for one CallXml action, parsed once in the constructor, with its HTML
        /// views rebuilt on each property read.
        /// </summary>
        public class CallXmlActionDoc
        {
            private List<ParsedCallXmlActionAttribute> _parsedAttributes;

            public string TagName { get; private set; }
            public string Description { get; private set; }
            public string DescriptionEx { get; private set; }
            public string Attributes { get; private set; }
            public List<string> Examples { get; private set; }

            /// <summary>
            /// Splits Attributes on &lt;br/&gt; or &lt;br /&gt;. Each line starting with &lt;b&gt;
            /// opens a new attribute, any other line is appended to the last one, and lines before
            /// the first &lt;b&gt; line are dropped. The list is built once and cached, and a null
            /// Attributes gives an empty list.
            /// </summary>
            public List<ParsedCallXmlActionAttribute> ParsedAttributes
            {
                get
                {
                    if (_parsedAttributes == null)
                    {
                        _parsedAttributes = new List<ParsedCallXmlActionAttribute>();
                        ParsedCallXmlActionAttribute cur = null;
                        foreach (string s in (this.Attributes ?? "").Split(new string[] { "<br/>", "<br />" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string str = s.Trim();
                            // if individual attribute doc
                            if (str.StartsWith(ParsedCallXmlActionAttribute.nameStartMarker))
                            {
                                cur = new ParsedCallXmlActionAttribute(str);
                                _parsedAttributes.Add(cur);
                            }
                            // extra lines
                            else if (cur != null)
                            {
                                cur.AppendLine(str);
                            }
                        }
                    }
                    return _parsedAttributes;
                }
            }

            /// <summary>
            /// Full page entry: heading, description, optional extended description, raw Attributes
            /// and the examples. The "Examples:" label appears only when there is at least one
            /// example.
            /// </summary>
            public string HtmlForCallXmlDocumentationPage
            {
                get
                {
                    StringBuilder ret = new StringBuilder();
                    ret.AppendFormat("<h3 style='margin: 0px;'>{0}</h3> {1}", TagName, Description);

                    if (DescriptionEx != null)
                    {
                        ret.AppendFormat("<br/>{0}", DescriptionEx);
                    }

                    ret.AppendFormat("<div style='background-color:#EEE; padding: 3px;'>Parameters:<br/>{0}</div>", Attributes);

                    if (Examples.Count != 0)
                    {
                        ret.Append("Examples:");
                    }
                    foreach (string example in Examples)
                    {
                        ret.AppendFormat("<div class='callxml_code'>{0}</div>", example);
                    }

                    return ret.ToString();
                }
            }

            /// <summary>
            /// Same as the page entry, but without the heading.
            /// </summary>
            public string HtmlForAddNewUi
            {
                get
                {
                    StringBuilder ret = new StringBuilder();
                    ret.AppendFormat("{0}", Description);

                    if (DescriptionEx != null)
                    {
                        ret.AppendFormat("<br/>{0}", DescriptionEx);
                    }

                    ret.AppendFormat("<div style='background-color:#EEE; padding: 3px;'>Parameters:<br/>{0}</div>", Attributes);

                    if (Examples.Count != 0)
                    {
                        ret.Append("Examples:");
                    }
                    foreach (string example in Examples)
                    {
                        ret.AppendFormat("<div class='callxml_code'>{0}</div>", example);
                    }

                    return ret.ToString();
                }
            }

            /// <summary>
            /// Rebuilds the parameter list from ParsedAttributes, putting an input box tagged with
            /// s3_callxml_attrName before each description and keeping extra lines after it. A null
            /// Optionality prints as empty parentheses.
            /// </summary>
            public string HtmlForExistingElementHelp
            {
                get
                {
                    StringBuilder ret = new StringBuilder();
                    ret.AppendFormat("{0}", Description);

                    if (DescriptionEx != null)
                    {
                        ret.AppendFormat("<br/>{0}", DescriptionEx);
                    }

                    StringBuilder attributesModified = new StringBuilder();
                    foreach (ParsedCallXmlActionAttribute attr in ParsedAttributes)
                    {
                        attributesModified.AppendFormat("<b>{0}</b> = <input type='text' s3_callxml_attrName='{0}' /> ({1}) - {2}<br/>", attr.Name, attr.Optionality, attr.Description);
                        foreach (string sub in attr.ExtraLines)
                        {
                            attributesModified.AppendFormat("{0}<br/>", sub);
                        }
                    }
                    ret.AppendFormat("<div style='background-color:#EEE; padding: 3px;'>Parameters:<br/>{0}</div>", attributesModified);

                    if (Examples.Count != 0)
                    {
                        ret.Append("Examples:");
                    }
                    foreach (string example in Examples)
                    {
                        ret.AppendFormat("<div class='callxml_code'>{0}</div>", example);
                    }

                    return ret.ToString();
                }
            }

            /// <summary>
            /// Only names and input boxes, one per parsed attribute, with no descriptions or
            /// examples.
            /// </summary>
            public string HtmlForExistingElementFullParameters
            {
                get
                {
                    StringBuilder attributesModified = new StringBuilder();
                    foreach (ParsedCallXmlActionAttribute attr in ParsedAttributes)
                    {
                        attributesModified.AppendFormat("<b>{0}</b> = <input type='text' s3_callxml_attrName='{0}' /><br/>", attr.Name);                        
                    }
                    return attributesModified.ToString();
                }
            }

            /// <summary>
            /// Each part is optional and null when absent. Examples are read as
            /// CallXmlActionExample1, 2 and so on, stopping at the first missing number, so with 1,
            /// 2 and 4 present only two are kept.
            /// </summary>
            public CallXmlActionDoc(string tagName, string callXmlActionInnerString)
            {
                TagName = tagName;
                Description = HtmlDocParser.ExtractXmlElementContents(callXmlActionInnerString, HtmlDocParser.CallXmlTutorialAspx_CallXmlActionDescription);
                DescriptionEx = HtmlDocParser.ExtractXmlElementContents(callXmlActionInnerString, HtmlDocParser.CallXmlTutorialAspx_CallXmlActionDescriptionEx);
                Attributes = HtmlDocParser.ExtractXmlElementContents(callXmlActionInnerString, HtmlDocParser.CallXmlTutorialAspx_CallXmlActionAttributes);

                Examples = new List<string>();
                for (int i = 1; true; i++)
                {
                    // CallXmlActionExample%i
                    var shortMarker = CallXmlTutorialAspx_CallXmlActionExamplePrefix + i.ToString();
                    string example = HtmlDocParser.ExtractXmlElementContents(callXmlActionInnerString, shortMarker);
                    if (example == null)
                    {
                        break;
                    }
                    Examples.Add(example);
                }
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// One setting's documentation: Description comes from the inner element, and the rest
        /// comes from attributes of its opening tag.
        /// </summary>
        public class SettingsItemDoc
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string DefaultValue { get; set; }
            public string Values { get; set; }

            public bool RequiresRestart { get; set; }

            public SettingsItemDoc(string name, string aspxLineStr, string innerXmlStr)
            {
                Name = name;
                Description = ExtractXmlElementContents(innerXmlStr, SettingsAspx_SettingsItemDescription);
                DefaultValue = ExtractXmlAttribute(aspxLineStr, SettingsAspx_SettingsItemDefaultValue);
                Values = ExtractXmlAttribute(aspxLineStr, SettingsAspx_SettingsItemValues);
                // Only the exact text "True" counts; "true" or a missing attribute gives false.
                RequiresRestart = ExtractXmlAttribute(aspxLineStr, SettingsAspx_SettingsItemRequiresRestart) == "True";
            }
        }
        
        // In order to not pollute start differences from one build to another build iteration we remove server-side comments from siptester.aspx
        private const string SettingsAspx_Item = "my:SettingsItem";
        private const string SettingsAspxStartMarker = "<%--start_settings--%>";
        private const string SettingsAspxEndMarker = "<%--end_settings--%>";
        private const string SettingsAspx_Name = "Name";
        private const string SettingsAspx_SettingsItemValues = "Values";
        private const string SettingsAspx_SettingsItemDefaultValue = "DefaultValue";
        private const string SettingsAspx_SettingsItemDescription = "Description";
        private const string SettingsAspx_SettingsItemRequiresRestart = "RequiresRestart";

        /// <summary>
        /// Cached Settings page text; a read failure propagates.
        /// </summary>
        private static string _setingsAspx;

        private static string SettingsAspx
        {
            get
            {
                if (_setingsAspx == null)
                {
                    _setingsAspx = ReadResourceText("SeldaLix.SIP;component/MvvmLevel/Resources/Settings.aspx");
                }
                return _setingsAspx;
            }
        }

        private static Dictionary<string, SettingsItemDoc> _settingsItemsDocs = null;

        /// <summary>
        /// Parsed like CallXmlDocs but keyed by the Name attribute, with the opening-tag text
        /// passed along so SettingsItemDoc can read its attributes. A repeated Name throws from
        /// Add.
        /// </summary>
        public static Dictionary<string, SettingsItemDoc> SettingsItemsDocs
        {
            get
            {
                if (_settingsItemsDocs == null)
                {
                    Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Debug, "loading settings from resources..");
                    _settingsItemsDocs = new Dictionary<string, SettingsItemDoc>();
                    var str = HtmlDocParser.SettingsAspx;
                    var idx = str.IndexOf(SettingsAspxStartMarker);
                    if (idx == -1)
                    {
                        throw new Exception();
                    }
                    idx += SettingsAspxStartMarker.Length;

                    str = str.Substring(idx);
                    idx = str.IndexOf(SettingsAspxEndMarker);
                    if (idx == -1)
                    {
                        throw new Exception();
                    }
                    var lines = str.Substring(0, idx);
                    foreach (var s1 in lines.Split(new string[] { "<my:SettingsItem" }, StringSplitOptions.None))
                    {
                        idx = s1.IndexOf("</my:SettingsItem>");
                        if (idx != -1)
                        {
                            string s2 = s1.Substring(0, idx);
                            idx = s2.IndexOf('>');
                            string s3 = s2.Substring(0, idx);
                            string nameStartMarker = "Name=\"";
                            idx = s3.IndexOf(nameStartMarker);
                            if (idx == -1)
                            {
                                throw new Exception();
                            }
                            string name = s3.Substring(idx + nameStartMarker.Length);
                            idx = name.IndexOf('\"');
                            if (idx == -1)
                            {
                                throw new Exception();
                            }
                            name = name.Substring(0, idx);
                            string s4 = s2.Substring(idx + 1);
                            _settingsItemsDocs.Add(name, new SettingsItemDoc(name, s3, RemoveAspxComments(s4)));
                        }
                    }                    
                }
                // This line runs on every access, not only after loading, so each read logs the
                // item count.
                Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Debug, "loaded settings from resources, {0} items", _settingsItemsDocs.Count);
                return _settingsItemsDocs;
            }
        }

        #endregion
    }
}
