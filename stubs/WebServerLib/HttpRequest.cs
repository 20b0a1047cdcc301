// Stands in for the third-party HTTP server library: IHttpRequest filled from an HttpListenerRequest.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace WebServerLib
{
    class HttpRequest : IHttpRequest
    {
        public HttpRequest(HttpListenerRequest request)
        {
            Method = request.HttpMethod;
            Uri = request.Url;
            RemoteEndPoint = request.RemoteEndPoint;
            Headers = new NameValueCollection(request.Headers);
            Cookies = request.Cookies;
            QueryString = HttpUtility.ParseQueryString(Uri.Query);

            Body = new MemoryStream();
            if (request.HasEntityBody)
                request.InputStream.CopyTo(Body);
            Body.Position = 0;

            string contentType = request.ContentType ?? "";
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                Form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Body.ToArray()));
            else
                Form = new NameValueCollection();
        }

        public string Method { get; private set; }
        public Uri Uri { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public CookieCollection Cookies { get; private set; }
        public NameValueCollection QueryString { get; private set; }
        public NameValueCollection Form { get; private set; }
        public MemoryStream Body { get; set; }
    }
}
