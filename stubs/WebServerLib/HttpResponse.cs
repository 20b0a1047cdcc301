// Stands in for the third-party HTTP server library: IHttpResponse collected in memory and sent
// through an HttpListenerResponse when the handler is done.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace WebServerLib
{
    class HttpResponse : IHttpResponse
    {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public NameValueCollection Headers { get; } = new NameValueCollection();
        public CookieCollection Cookies { get; } = new CookieCollection();
        public MemoryStream Body { get; } = new MemoryStream();

        public void AddHeader(string name, string value)
        {
            Headers.Add(name, value);
        }

        public void Redirect(string url)
        {
            Status = HttpStatusCode.Found;
            Headers["Location"] = url;
        }

        internal void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Body.Write(bytes, 0, bytes.Length);
        }

        internal void SendTo(HttpListenerResponse response)
        {
            response.StatusCode = (int)Status;
            response.ContentType = ContentType;
            foreach (string name in Headers.AllKeys)
                foreach (var value in Headers.GetValues(name))
                    response.AppendHeader(name, value);
            foreach (Cookie cookie in Cookies)
                response.AppendHeader("Set-Cookie", FormatCookie(cookie));

            var body = Body.ToArray();
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        static string FormatCookie(Cookie cookie)
        {
            var text = new StringBuilder(cookie.Name + "=" + cookie.Value);
            text.Append("; Path=" + (string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path));
            if (cookie.Expires != DateTime.MinValue)
                text.Append("; Expires=" + cookie.Expires.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture));
            if (cookie.HttpOnly)
                text.Append("; HttpOnly");
            return text.ToString();
        }
    }
}
