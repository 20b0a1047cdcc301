using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Input;
using WebServerLib;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The server side of the placeholders: a path such as "MainViewModel/Mcs/McsForWebUi/{mcId}/Enabled"
    /// starts at MainViewModel.Instance and follows public properties (or fields); a segment after a collection
    /// names an item by its IDataElementForHtmlTable.Id (or the id its table row is rendered with).
    /// /API/{path} reads (GET), writes, runs commands and takes uploads (POST/PUT) along such paths.
    /// </summary>
    internal static class ServerSideBindingProcedures
    {
        public const string ApiPrefix = "/API/";
        public const string RedirectHeader = "S3-Redirect";

        const string RootName = "MainViewModel";

        static object GetRoot()
        {
            var type = typeof(ServerSideBindingProcedures).Assembly.GetType("SeldaLix.SIP.MvvmLevel.MainViewModel");
            var instance = type == null ? null : type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            if (instance == null)
                throw new WebApiException("MainViewModel is not available");
            return instance.GetValue(null, null);
        }

        static string[] SplitPath(string path)
        {
            return path.Trim('/').Split('/').Select(HttpUtility.UrlDecode).ToArray();
        }

        /// <summary>The public instance property, the most derived when a type hides one.</summary>
        static PropertyInfo FindProperty(Type type, string name)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.Name == name && x.GetIndexParameters().Length == 0)
                .OrderBy(x => x.DeclaringType == type ? 0 : 1)
                .FirstOrDefault();
        }

        static object FindItem(IEnumerable collection, string id)
        {
            var dictionary = collection as IDictionary;
            if (dictionary != null)
            {
                if (dictionary.Contains(id))
                    return dictionary[id];
            }
            foreach (var item in collection)
            {
                var element = item as IDataElementForHtmlTable;
                if (element != null && (element.Id == id || ClientSideBindingProcedures.GetTableElementIdForHtmlRendering(element) == id))
                    return item;
            }
            throw new WebApiException(string.Format("Item '{0}' is not found", id));
        }

        /// <summary>
        /// One step of a path: the property of obj, else (obj being a collection) its item.
        /// </summary>
        static object Step(object obj, string segment, out PropertyInfo pi)
        {
            if (obj == null)
                throw new WebApiException(string.Format("Value is null before '{0}'", segment));
            pi = FindProperty(obj.GetType(), segment);
            if (pi != null)
                return pi.GetValue(obj, null);
            var fi = obj.GetType().GetField(segment, BindingFlags.Public | BindingFlags.Instance);
            if (fi != null)
                return fi.GetValue(obj);
            if (obj is IEnumerable && !(obj is string))
                return FindItem((IEnumerable)obj, segment);
            throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", segment, obj.GetType()));
        }

        /// <summary>The object that the path's segments but the last lead to.</summary>
        static object GetParent(string[] segments)
        {
            if (segments.Length < 2 || segments[0] != RootName)
                throw new WebApiException("path must start with " + RootName + "/");
            object obj = GetRoot();
            PropertyInfo pi;
            for (int i = 1; i < segments.Length - 1; i++)
                obj = Step(obj, segments[i], out pi);
            return obj;
        }

        public static object GetPropertyValueByUrl(string path)
        {
            PropertyInfo pi;
            return GetPropertyValueByUrl(path, out pi);
        }

        /// <summary>pi: the last segment's property; null when the last segment names an item.</summary>
        public static object GetPropertyValueByUrl(string path, out PropertyInfo pi)
        {
            var segments = SplitPath(path);
            if (segments.Length == 1 && segments[0] == RootName)
            {
                pi = null;
                return GetRoot();
            }
            return Step(GetParent(segments), segments[segments.Length - 1], out pi);
        }

        /// <summary>
        /// The rows of a s3table: the header of the first item, then each item's row with its
        /// placeholders rendered for that item.
        /// </summary>
        public static string GetContentForTable(object enumerable, bool displayRecordsCount)
        {
            var s = new StringBuilder();
            var items = enumerable == null ? new List<object>() : ((IEnumerable)enumerable).Cast<object>().ToList();
            var first = items.OfType<IDataElementForHtmlTable>().FirstOrDefault();
            if (first != null)
                s.Append(ClientSideBindingProcedures.RenderHtmlPlaceholders(first.HtmlTableHeader, null, true));
            foreach (var item in items)
            {
                var element = item as IDataElementForHtmlTable;
                if (element != null)
                    s.Append(ClientSideBindingProcedures.RenderHtmlPlaceholders(element.HtmlTableRow, element, true));
                else
                    s.AppendFormat("<tr><td>{0}</td></tr>", ClientSideBindingProcedures.GetTextValueForHtmlRendering(item));
            }
            if (displayRecordsCount)
                s.AppendFormat("<tr><td colspan='100'><i>{0} records</i></td></tr>", items.Count);
            return s.ToString();
        }

        #region /API
        /// <summary>
        /// GET: the value as text; with ?table=true the rows of a table; with ?download=name the
        /// value (bytes or text, or the result of a method of that name) as a file.
        /// POST/PUT: an ICommand runs (?commandParameter=); a method runs (a file upload gives it
        /// (fileName, data), form/query fields give it a Dictionary, the body gives it a string); a property is set from the body.
        /// The caller has checked the access rights.
        /// </summary>
        public static void ProcessApiRequest(IHttpRequest request, IHttpResponse response)
        {
            var path = request.Uri.AbsolutePath.Substring(ApiPrefix.Length);
            var query = request.QueryString;
            var segments = SplitPath(path);
            var parent = GetParent(segments);
            var name = segments[segments.Length - 1];
            var pi = parent == null ? null : FindProperty(parent.GetType(), name);
            var methods = parent == null || pi != null ? new MethodInfo[0]
                : parent.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(x => x.Name == name).ToArray();

            try
            {
                if (request.Method == "GET")
                {
                    object value;
                    if (pi == null && methods.Length > 0)
                        value = Invoke(methods, parent, request);
                    else
                        value = Step(parent, name, out pi);

                    if (query["download"] != null)
                    {
                        var data = value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                        response.ContentType = "application/octet-stream";
                        response.AddHeader("Content-Disposition", "attachment; filename=\"" + query["download"].Replace("\"", "") + "\"");
                        response.Body.Write(data, 0, data.Length);
                    }
                    else if (query["table"] == "true")
                        Write(response, GetContentForTable(value, query["displayRecordsCount"] == "true"));
                    else
                    {
                        // the text as the page shows it, not HTML-encoded (scripts, help HTML, values)
                        response.ContentType = "text/plain; charset=utf-8";
                        Write(response, HttpUtility.HtmlDecode(ClientSideBindingProcedures.GetTextValueForHtmlRendering(value)));
                    }
                    return;
                }

                if (pi != null && typeof(ICommand).IsAssignableFrom(pi.PropertyType))
                {
                    var command = (ICommand)pi.GetValue(parent, null);
                    if (command == null)
                        throw new WebApiException(string.Format("Command '{0}' is not available", name));
                    command.Execute(query["commandParameter"]);
                    Write(response, "ok");
                }
                else if (pi == null && methods.Length > 0)
                {
                    var result = Invoke(methods, parent, request);
                    Write(response, result == null ? "ok" : Convert.ToString(result, CultureInfo.InvariantCulture));
                }
                else if (pi != null)
                {
                    if (!pi.CanWrite || pi.GetSetMethod() == null)
                        throw new WebApiException(string.Format("Property '{0}' is read-only", name));
                    var text = Encoding.UTF8.GetString(request.Body.ToArray());
                    pi.SetValue(parent, ConvertFromString(text, pi.PropertyType), null);
                    Write(response, "ok");
                }
                else
                    throw new WebApiException(string.Format("Property '{0}' is not found in type '{1}'", name, parent.GetType()));
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        static object Invoke(MethodInfo[] methods, object obj, IHttpRequest request)
        {
            var fileName = request.QueryString["fileName"];
            foreach (var m in methods)
            {
                var ps = m.GetParameters();
                if (fileName != null && ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(byte[]))
                    return m.Invoke(obj, new object[] { fileName, request.Body.ToArray() });
                if (fileName == null && ps.Length == 0)
                    return m.Invoke(obj, null);
                if (fileName == null && ps.Length == 1 && ps[0].ParameterType == typeof(string))
                    return m.Invoke(obj, new object[] { Encoding.UTF8.GetString(request.Body.ToArray()) });
                if (fileName == null && ps.Length == 1 && ps[0].ParameterType == typeof(Dictionary<string, string>))
                {
                    var parameters = new Dictionary<string, string>();
                    foreach (var fields in new[] { request.QueryString, request.Form })
                        foreach (string key in fields.AllKeys.Where(x => x != null))
                            parameters[key] = fields[key];
                    return m.Invoke(obj, new object[] { parameters });
                }
            }
            throw new WebApiException(string.Format("Method '{0}' can not be called with this request", methods[0].Name));
        }

        /// <summary>
        /// The text of an edit field as a value of the property's type (en-US numbers; an empty
        /// text is null for nullable types).
        /// </summary>
        public static object ConvertFromString(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return null;
                type = underlying;
            }
            text = text.Trim();
            if (type == typeof(bool))
                return text == "on" || text == "1" || bool.Parse(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text, type, StaticObjects.CultureInfoEnUs);
        }

        static void Write(IHttpResponse response, string text)
        {
            var data = Encoding.UTF8.GetBytes(text ?? "");
            response.Body.Write(data, 0, data.Length);
        }
        #endregion
    }
}
