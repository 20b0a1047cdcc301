using System;
using System.Collections.Generic;
using System.Text;

namespace SeldaLix
{
    /// <summary>
    /// A SIP URI as CallXML and routing write it: sip[s]:user@host[:port] followed by ;name=value
    /// parameters (and ?name=value headers, kept with the parameters). The parameters that the
    /// call creation reads (authUser, authPassword, callerId, transport, proxyAddress, proxyPort,
    /// localSipPort, route, contactHeaderFormat) are properties over the same list, so that
    /// ToString and ParseUri carry them. A value type: setters copy the list before changing it,
    /// so a copy of the uri is not changed through another.
    /// </summary>
    public struct SipCallUri
    {
        public string User;
        public string DisplayName;
        public string Host;
        public int? Port;
        public bool IsSips;
        public Dictionary<string, string> _parameters;

        public SipCallUri(string user, string host)
            : this(user, host, null)
        {
        }

        public SipCallUri(string user, string host, int? port)
            : this(user, host, port, null, false, null)
        {
        }

        public SipCallUri(string user, string host, int? port, Dictionary<string, string> parameters, bool isSips, string transport)
        {
            User = user;
            Host = host;
            Port = port;
            IsSips = isSips;
            _parameters = parameters == null ? null : new Dictionary<string, string>(parameters);
            if (transport != null)
                Transport = transport;
        }

        /// <summary>
        /// The uri with credentials for the digest authentication of the call.
        /// </summary>
        public SipCallUri(SipCallUri uri, string authUser, string authPassword)
            : this(uri.User, uri.Host, uri.Port, uri._parameters, uri.IsSips, null)
        {
            DisplayName = uri.DisplayName;
            AuthUser = authUser;
            AuthPassword = authPassword;
        }

        public Dictionary<string, string> Parameters
        {
            get { return _parameters; }
        }

        string GetParameter(string name)
        {
            string value;
            if (_parameters != null && _parameters.TryGetValue(name, out value))
                return value;
            return null;
        }

        void SetParameter(string name, string value)
        {
            var p = _parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(_parameters);
            if (value == null)
                p.Remove(name);
            else
                p[name] = value;
            _parameters = p;
        }

        static int? ToInt32Nullable(string s)
        {
            int i;
            return int.TryParse(s, out i) ? i : (int?)null;
        }

        public string AuthUser { get { return GetParameter("authUser"); } set { SetParameter("authUser", value); } }
        public string AuthPassword { get { return GetParameter("authPassword"); } set { SetParameter("authPassword", value); } }
        public string CallerId { get { return GetParameter("callerId"); } set { SetParameter("callerId", value); } }
        public string Transport { get { return GetParameter("transport"); } set { SetParameter("transport", value); } }
        public string ProxyAddress { get { return GetParameter("proxyAddress"); } set { SetParameter("proxyAddress", value); } }
        public int? ProxyPort { get { return ToInt32Nullable(GetParameter("proxyPort")); } set { SetParameter("proxyPort", value == null ? null : value.Value.ToString()); } }
        public int? LocalSipPort { get { return ToInt32Nullable(GetParameter("localSipPort")); } set { SetParameter("localSipPort", value == null ? null : value.Value.ToString()); } }
        public string Route { get { return GetParameter("route"); } set { SetParameter("route", value); } }
        public string ContactHeaderFormat { get { return GetParameter("contactHeaderFormat"); } set { SetParameter("contactHeaderFormat", value); } }

        /// <summary>
        /// The uri to send the call to: the same user, host and other parameters, without the
        /// credentials and the caller ID.
        /// </summary>
        public SipCallUri RemoveAuthParamsAndCallerId()
        {
            var r = new SipCallUri(User, Host, Port, _parameters, IsSips, null);
            r.AuthUser = null;
            r.AuthPassword = null;
            r.CallerId = null;
            return r;
        }

        /// <summary>
        /// Reads "sip:user@host:port;name=value?name=value", also inside &lt;&gt; and with a display
        /// name before it; the scheme, the user and the port may be missing ("123@host", "host").
        /// Parameter values are unescaped.
        /// </summary>
        public static SipCallUri ParseUri(string uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            var s = uri.Trim();
            int lt = s.IndexOf('<');
            if (lt >= 0)
            {
                int gt = s.IndexOf('>', lt + 1);
                s = gt > lt ? s.Substring(lt + 1, gt - lt - 1) : s.Substring(lt + 1);
            }
            var r = new SipCallUri();
            if (lt > 0)
            {
                var displayName = uri.Trim().Substring(0, lt).Trim().Trim('"');
                if (displayName.Length != 0)
                    r.DisplayName = displayName;
            }
            if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            {
                r.IsSips = true;
                s = s.Substring(5);
            }
            else if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(4);
            }
            // parameters and headers
            int q = s.IndexOfAny(new[] { ';', '?' });
            string rest = null;
            if (q >= 0)
            {
                rest = s.Substring(q);
                s = s.Substring(0, q);
            }
            int at = s.LastIndexOf('@');
            if (at >= 0)
            {
                r.User = Uri.UnescapeDataString(s.Substring(0, at));
                s = s.Substring(at + 1);
            }
            int colon = s.LastIndexOf(':');
            if (colon >= 0 && s.IndexOf(']') < colon)
            {
                int port;
                if (int.TryParse(s.Substring(colon + 1), out port))
                {
                    r.Port = port;
                    s = s.Substring(0, colon);
                }
            }
            r.Host = s;
            if (rest != null)
            {
                var p = new Dictionary<string, string>();
                foreach (var item in rest.Split(new[] { ';', '?', '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = item.IndexOf('=');
                    if (eq < 0)
                        p[item] = "";
                    else
                        p[item.Substring(0, eq)] = Uri.UnescapeDataString(item.Substring(eq + 1));
                }
                r._parameters = p;
            }
            return r;
        }

        /// <summary>
        /// The form ParseUri reads back: sip[s]:user@host[:port];name=value...
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder(IsSips ? "sips:" : "sip:");
            if (!string.IsNullOrEmpty(User))
                sb.Append(User).Append('@');
            sb.Append(Host);
            if (Port != null)
                sb.Append(':').Append(Port.Value);
            if (_parameters != null)
            {
                foreach (var kvp in _parameters)
                {
                    sb.Append(';').Append(kvp.Key);
                    if (!string.IsNullOrEmpty(kvp.Value))
                        sb.Append('=').Append(Uri.EscapeDataString(kvp.Value));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The value of a From or To header: the display name (when there is one) and the uri in
        /// angle brackets.
        /// </summary>
        public string FromToHeaderValue
        {
            get
            {
                var u = ToString();
                return string.IsNullOrEmpty(DisplayName) ? "<" + u + ">" : "\"" + DisplayName + "\" <" + u + ">";
            }
        }

        public override bool Equals(object obj)
        {
            return obj is SipCallUri && ToString() == ((SipCallUri)obj).ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
