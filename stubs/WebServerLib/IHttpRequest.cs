// Stands in for the third-party HTTP server library: one received request, read in full before the
// handler runs.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace WebServerLib
{
    public interface IHttpRequest
    {
        /// <summary>GET, POST, PUT ...</summary>
        string Method { get; }
        /// <summary>The full request URL, host included.</summary>
        Uri Uri { get; }
        IPEndPoint RemoteEndPoint { get; }
        NameValueCollection Headers { get; }
        CookieCollection Cookies { get; }
        /// <summary>Parameters of the query string.</summary>
        NameValueCollection QueryString { get; }
        /// <summary>Fields of an application/x-www-form-urlencoded body; empty for other bodies.</summary>
        NameValueCollection Form { get; }
        /// <summary>The whole request body, positioned at its start. A handler may swap it.</summary>
        MemoryStream Body { get; set; }
    }
}
