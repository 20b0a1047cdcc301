// Stands in for the native media gateway DLL (the SIP/RTP engine behind MediaGatewayDLL): SIP
// messages as text (parsing, building, header access) and digest authentication (RFC 2617, MD5).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SeldaLix.MediaGatewayStandIn
{
    /// <summary>
    /// Ordered SIP headers (names may repeat), handed to the host as IMessageHeaders.
    /// </summary>
    public class SipHeaders : IMessageHeaders
    {
        public readonly List<KeyValuePair<string, string>> List = new List<KeyValuePair<string, string>>();

        static readonly Dictionary<string, string> CompactForms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "i", "Call-ID" }, { "f", "From" }, { "t", "To" }, { "v", "Via" }, { "m", "Contact" },
            { "l", "Content-Length" }, { "c", "Content-Type" }, { "k", "Supported" }, { "r", "Refer-To" }, { "b", "Referred-By" }
        };

        public static string FullName(string name)
        {
            string full;
            return CompactForms.TryGetValue(name, out full) ? full : name;
        }

        public int Count { get { return List.Count; } }

        public void GetHeader(int index, out string name, out string value)
        {
            name = List[index].Key;
            value = List[index].Value;
        }

        public void Add(string name, string value)
        {
            List.Add(new KeyValuePair<string, string>(FullName(name), value));
        }

        public string this[string name]
        {
            get
            {
                foreach (var h in List)
                    if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                        return h.Value;
                return null;
            }
        }

        public List<string> GetAll(string name)
        {
            var r = new List<string>();
            foreach (var h in List)
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                    r.Add(h.Value);
            return r;
        }

        public void Set(string name, string value)
        {
            Remove(name);
            Add(name, value);
        }

        public void Remove(string name)
        {
            List.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        public static SipHeaders From(IMessageHeaders headers)
        {
            var r = new SipHeaders();
            if (headers != null)
                for (int i = 0; i < headers.Count; i++)
                {
                    string n, v;
                    headers.GetHeader(i, out n, out v);
                    r.Add(n, v);
                }
            return r;
        }
    }

    /// <summary>
    /// A SIP request or response.
    /// </summary>
    public class SipMessage
    {
        public bool IsRequest;
        public string Method;
        public string RequestUri;
        public int StatusCode;
        public string ReasonPhrase;
        public SipHeaders Headers = new SipHeaders();
        public string Body = "";

        public string CallId { get { return Headers["Call-ID"]; } }
        public string CSeqMethod { get { var c = Headers["CSeq"]; return c == null ? null : c.Trim().Split(' ')[1].Trim(); } }
        public int CSeqNumber { get { var c = Headers["CSeq"]; return c == null ? 0 : int.Parse(c.Trim().Split(' ')[0], CultureInfo.InvariantCulture); } }
        public string FromTag { get { return GetParam(Headers["From"], "tag"); } }
        public string ToTag { get { return GetParam(Headers["To"], "tag"); } }
        public string TopViaBranch { get { var v = Headers.GetAll("Via"); return v.Count == 0 ? null : GetParam(v[0].Split(',')[0], "branch"); } }

        public string FirstLine
        {
            get { return IsRequest ? Method + " " + RequestUri + " SIP/2.0" : "SIP/2.0 " + StatusCode + " " + ReasonPhrase; }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(FirstLine).Append("\r\n");
            foreach (var h in Headers.List)
                if (!string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(Body ?? "")).Append("\r\n\r\n");
            sb.Append(Body);
            return sb.ToString();
        }

        public static SipMessage Parse(string text)
        {
            int headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int sepLength = 4;
            if (headerEnd < 0)
            {
                headerEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
                sepLength = 2;
            }
            var head = headerEnd < 0 ? text : text.Substring(0, headerEnd);
            var m = new SipMessage();
            m.Body = headerEnd < 0 ? "" : text.Substring(headerEnd + sepLength);
            var lines = head.Replace("\r\n", "\n").Split('\n');
            var first = lines[0].Trim().Split(new[] { ' ' }, 3);
            if (first[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                m.StatusCode = int.Parse(first[1], CultureInfo.InvariantCulture);
                m.ReasonPhrase = first.Length > 2 ? first[2] : "";
            }
            else
            {
                if (first.Length < 3)
                    throw new FormatException("bad request line: " + lines[0]);
                m.IsRequest = true;
                m.Method = first[0].ToUpperInvariant();
                m.RequestUri = first[1];
            }
            string name = null, value = null;
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && name != null)
                {
                    value += " " + line.Trim();
                    continue;
                }
                if (name != null)
                    m.Headers.Add(name, value);
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    name = null;
                    continue;
                }
                name = line.Substring(0, colon).Trim();
                value = line.Substring(colon + 1).Trim();
            }
            if (name != null)
                m.Headers.Add(name, value);
            var cl = m.Headers["Content-Length"];
            int length;
            if (cl != null && int.TryParse(cl.Trim(), out length))
            {
                var bytes = Encoding.UTF8.GetBytes(m.Body);
                if (length < bytes.Length)
                    m.Body = Encoding.UTF8.GetString(bytes, 0, length);
            }
            return m;
        }

        /// <summary>
        /// A parameter (;name=value) of a header value, outside its &lt;uri&gt;.
        /// </summary>
        public static string GetParam(string headerValue, string name)
        {
            if (headerValue == null)
                return null;
            int gt = headerValue.LastIndexOf('>');
            var s = gt >= 0 ? headerValue.Substring(gt + 1) : headerValue;
            foreach (var p in s.Split(';'))
            {
                var kv = p.Split(new[] { '=' }, 2);
                if (string.Equals(kv[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return kv.Length > 1 ? kv[1].Trim().Trim('"') : "";
            }
            return null;
        }

        /// <summary>
        /// The uri of a name-addr header value (From, To, Contact): what is in &lt;&gt;, else the value without parameters.
        /// </summary>
        public static string GetUri(string headerValue)
        {
            if (headerValue == null)
                return null;
            int lt = headerValue.IndexOf('<');
            int gt = headerValue.IndexOf('>');
            if (lt >= 0 && gt > lt)
                return headerValue.Substring(lt + 1, gt - lt - 1);
            return headerValue.Split(';')[0].Trim();
        }

        /// <summary>
        /// The user part of a sip uri (sip:user@host), or "" when it has none.
        /// </summary>
        public static string GetUser(string uri)
        {
            if (uri == null)
                return "";
            var s = uri;
            int colon = s.IndexOf(':');
            if (colon >= 0 && s.Substring(0, colon).StartsWith("sip", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(colon + 1);
            int at = s.IndexOf('@');
            return at < 0 ? "" : s.Substring(0, at);
        }

        /// <summary>
        /// Host and port of a sip uri (default 5060).
        /// </summary>
        public static void GetHostPort(string uri, out string host, out int port)
        {
            var s = uri ?? "";
            if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4);
            else if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5);
            int at = s.IndexOf('@');
            if (at >= 0) s = s.Substring(at + 1);
            s = s.Split(';', '?', '>')[0];
            port = 5060;
            int c = s.LastIndexOf(':');
            if (c > 0)
            {
                int.TryParse(s.Substring(c + 1), out port);
                s = s.Substring(0, c);
            }
            host = s;
        }

        public static string NewTag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        public static string NewBranch()
        {
            return "z9hG4bK" + Guid.NewGuid().ToString("N").Substring(0, 16);
        }
    }

    /// <summary>
    /// Digest authentication (RFC 2617, MD5, qop auth or none) for both sides.
    /// </summary>
    public static class Digest
    {
        public static string Md5(string s)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The parameters of a Digest challenge or credentials header (name="value", ...).
        /// </summary>
        public static Dictionary<string, string> ParseParameters(string header)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (header == null)
                return r;
            var s = header.Trim();
            if (s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(6);
            int i = 0;
            while (i < s.Length)
            {
                while (i < s.Length && (s[i] == ' ' || s[i] == ',')) i++;
                int eq = s.IndexOf('=', i);
                if (eq < 0) break;
                var name = s.Substring(i, eq - i).Trim();
                i = eq + 1;
                string value;
                if (i < s.Length && s[i] == '"')
                {
                    int end = s.IndexOf('"', i + 1);
                    if (end < 0) end = s.Length;
                    value = s.Substring(i + 1, end - i - 1);
                    i = end + 1;
                }
                else
                {
                    int end = s.IndexOf(',', i);
                    if (end < 0) end = s.Length;
                    value = s.Substring(i, end - i).Trim();
                    i = end;
                }
                r[name] = value;
            }
            return r;
        }

        public static string Response(string user, string realm, string password, string method, string uri, string nonce, string qop, string nc, string cnonce)
        {
            var ha1 = Md5(user + ":" + realm + ":" + password);
            var ha2 = Md5(method + ":" + uri);
            return string.IsNullOrEmpty(qop)
                ? Md5(ha1 + ":" + nonce + ":" + ha2)
                : Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2);
        }

        /// <summary>
        /// The Authorization (or Proxy-Authorization) value answering a challenge.
        /// </summary>
        public static string BuildCredentials(string challenge, string user, string password, string method, string uri)
        {
            var p = ParseParameters(challenge);
            string realm, nonce, qop, opaque;
            p.TryGetValue("realm", out realm);
            p.TryGetValue("nonce", out nonce);
            p.TryGetValue("qop", out qop);
            p.TryGetValue("opaque", out opaque);
            if (qop != null)
                qop = Array.Exists(qop.Split(','), x => x.Trim() == "auth") ? "auth" : null;
            var cnonce = SipMessage.NewTag();
            const string nc = "00000001";
            var sb = new StringBuilder();
            sb.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\", algorithm=MD5",
                user, realm, nonce, uri, Response(user, realm, password, method, uri, nonce, qop, nc, cnonce));
            if (qop != null)
                sb.AppendFormat(", qop={0}, nc={1}, cnonce=\"{2}\"", qop, nc, cnonce);
            if (opaque != null)
                sb.AppendFormat(", opaque=\"{0}\"", opaque);
            return sb.ToString();
        }

        /// <summary>
        /// Checks credentials against the password; the nonce must be one this side issued.
        /// </summary>
        public static bool Verify(Dictionary<string, string> credentials, string password, string method, Func<string, bool> nonceIsValid)
        {
            string user, realm, nonce, uri, response, qop, nc, cnonce;
            credentials.TryGetValue("username", out user);
            credentials.TryGetValue("realm", out realm);
            credentials.TryGetValue("nonce", out nonce);
            credentials.TryGetValue("uri", out uri);
            credentials.TryGetValue("response", out response);
            credentials.TryGetValue("qop", out qop);
            credentials.TryGetValue("nc", out nc);
            credentials.TryGetValue("cnonce", out cnonce);
            if (password == null || nonce == null || response == null || !nonceIsValid(nonce))
                return false;
            return string.Equals(Response(user, realm, password, method, uri, nonce, qop, nc, cnonce), response, StringComparison.OrdinalIgnoreCase);
        }
    }
}
