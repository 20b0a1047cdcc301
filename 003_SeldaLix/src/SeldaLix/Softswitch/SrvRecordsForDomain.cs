/*
 * Resolves and holds the SIP-over-UDP SRV records of one domain through the Windows DNS API. The
 * constructor queries at once, and RefreshIfTtlIsExpired queries again once the smallest record
 * TTL has passed since the last lookup, swapping in a new array. GetSRVRecords walks the native
 * record list, copies SRV entries into SipSrvRecord objects and frees the native list. It then
 * sorts them by ascending priority and descending weight, the order that the failover selection
 * relies on. The Random instance is exposed so callers can do weighted choice among this domain's
 * records.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace SeldaLix.Softswitch
{
    public class SrvRecordsForDomain
    {
        private readonly string _domainName;
        private SipSrvRecord[] _srvRecords;
        private DateTime _refreshedAtUtc;

        /// <summary>
        /// DnsQuery_W fills ppQueryResults with the head of a linked list of native records, which
        /// the caller must free with DnsRecordListFree.
        /// </summary>
        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)]
            ref string pszName,
            QueryTypes wType,
            QueryOptions options,
            int aipServers,
            ref IntPtr ppQueryResults,
            int pReserved);

        [DllImport("dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
        static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

        public SipSrvRecord[] SrvRecords => this._srvRecords;

        /// <summary>
        /// Shared by every caller holding this instance, so weighted picks for one domain draw from
        /// one generator.
        /// </summary>
        public readonly Random Rnd = new Random();

        public SrvRecordsForDomain(string domainName, DateTime nowUtc)
        {
            this._domainName = domainName;
            this._srvRecords = GetSRVRecords(domainName);
            this._refreshedAtUtc = nowUtc;
        }

        public bool RefreshIfTtlIsExpired(DateTime timeNowUtc)
        {
            // An empty array can come from a lookup whose answer held no SRV entries, so every
            // later call here throws until the instance is replaced.
            if (_srvRecords == null || _srvRecords.Length == 0)
            {
                throw new InvalidOperationException("no DNS records");
            }

            // The earliest-expiring record governs the whole set. With TTLs 300 and 60 refreshed
            // at time T, a call at T+61s re-queries and one at T+60s does not.
            var ttl = this._srvRecords.Min(x => x.TTL);
            if ((timeNowUtc - this._refreshedAtUtc).TotalSeconds > ttl)
            {
                // If the new query throws, the old records and refresh time are kept and the
                // exception reaches the caller.
                this._srvRecords = GetSRVRecords(_domainName);
                this._refreshedAtUtc = timeNowUtc;
                return true;
            }
            return false;
        }

        private static SipSrvRecord[] GetSRVRecords(string name)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug,
                    ">> SrvRecordsForDomain.GetSRVRecords({0})", name);
            }

            // For a name X the query goes to _sip._udp.X, that is, SIP over UDP only.
            name = "_sip._udp." + name;
            IntPtr recordPtr = IntPtr.Zero;
            IntPtr recordListPtr = IntPtr.Zero;
            SRVRecordWinNT oDnsRecord;
            var arrayList = new List<SipSrvRecord>();

            // Rejects non-NT platforms before any native call is made.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new NotSupportedException();

            try
            {
                var iReturn = DnsQuery(ref name, QueryTypes.DNS_TYPE_SRV,
                    QueryOptions.DNS_QUERY_BYPASS_CACHE, 0, ref recordPtr, 0);
                if (iReturn != 0)
                {
                    // Status 9003 gets its own message naming the queried name; any other nonzero
                    // status becomes a Win32Exception with that code.
                    if (iReturn == 9003)
                        throw new Exception("DNS record does not exist for " + name);

                    throw new Win32Exception(iReturn);
                }

                recordListPtr = recordPtr;
                // The native answer may mix record types, so each node is checked and only SRV
                // entries are kept while following pNext to the end.
                while (!recordListPtr.Equals(IntPtr.Zero))
                {
                    oDnsRecord = (SRVRecordWinNT) Marshal.PtrToStructure(recordListPtr, typeof(SRVRecordWinNT));
                    if (oDnsRecord.wType == (short) QueryTypes.DNS_TYPE_SRV)
                    {
                        arrayList.Add(new SipSrvRecord
                        {
                            Host = Marshal.PtrToStringAuto(oDnsRecord.pNameTarget),
                            Port = oDnsRecord.wPort,
                            Priority = oDnsRecord.wPriority,
                            Weight = oDnsRecord.wWeight,
                            TTL = oDnsRecord.dwTtl
                        });
                    }

                    recordListPtr = oDnsRecord.pNext;
                }
            }
            finally
            {
                DnsRecordListFree(recordPtr, 1); // DnsFreeRecordList
            }

            // Sorting by ascending priority puts the lowest priority value first, which the
            // failover code takes as the starting choice. Ties are ordered by heaviest weight
            // first.
            var res = arrayList.OrderBy(x => x.Priority).ThenByDescending(x => x.Weight).ToArray();
            // Applies only when every record of every priority has weight 0. Setting all weights
            // to 1 makes the weighted pick uniform, so three such records each get a 1 in 3
            // chance.
            if (res.All(x => x.Weight == 0))
            {
                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug,
                        "@SrvRecordsForDomain.GetSRVRecords({0}) got all weight = 0: setting all weights = 1", name);
                }
                foreach (var x in res)
                {
                    x.Weight = 1;
                }
            }

            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug,
                    "<< SrvRecordsForDomain.GetSRVRecords({0}) returns {1}", name, string.Join(";", res.Select(x => x.ToString())));
            }

            return res;
        }

        #region Nested types

        private enum QueryOptions
        {
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 1,
            DNS_QUERY_BYPASS_CACHE = 8,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x100000,
            DNS_QUERY_NO_HOSTS_FILE = 0x40,
            DNS_QUERY_NO_LOCAL_NAME = 0x20,
            DNS_QUERY_NO_NETBT = 0x80,
            DNS_QUERY_NO_RECURSION = 4,
            DNS_QUERY_NO_WIRE_QUERY = 0x10,
            DNS_QUERY_RESERVED = -16777216,
            DNS_QUERY_RETURN_MESSAGE = 0x200,
            DNS_QUERY_STANDARD = 0x0,
            DNS_QUERY_TREAT_AS_FQDN = 0x1000,
            DNS_QUERY_USE_TCP_ONLY = 2,
            DNS_QUERY_WIRE_ONLY = 0x100
        }

        private enum QueryTypes
        {
            DNS_TYPE_A = 0x1,
            DNS_TYPE_MX = 0xf,
            DNS_TYPE_SRV = 0x21
        }

        /// <summary>
        /// Sequential field layout mirroring the native DNS record header followed by its SRV data,
        /// read node by node with Marshal.PtrToStructure.
        /// </summary>
        struct SRVRecordWinNT
        {
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            public IntPtr pNameTarget;
            public short wPriority;
            public short wWeight;
            public short wPort;
            public short Pad; // keep dword aligned
        }

        #endregion
    }
}
