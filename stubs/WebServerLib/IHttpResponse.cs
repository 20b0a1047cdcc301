// Stands in for the third-party HTTP server library: the response a handler fills in. Status, headers,
// cookies and body are collected and sent together when the handler returns, so their order does not matter.
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace WebServerLib
{
    public interface IHttpResponse
    {
        HttpStatusCode Status { get; set; }
        /// <summary>text/html unless set.</summary>
        string ContentType { get; set; }
        NameValueCollection Headers { get; }
        /// <summary>Each one is sent as a Set-Cookie header (Path, Expires and HttpOnly as set on it).</summary>
        CookieCollection Cookies { get; }
        /// <summary>What the handler writes here is the body that is sent.</summary>
        MemoryStream Body { get; }

        void AddHeader(string name, string value);
        /// <summary>Answers 302 Found with the given Location.</summary>
        void Redirect(string url);
    }
}
