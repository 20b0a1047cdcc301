/*
 * Caches one SrvRecordsForDomain per domain name, so every caller asking for the same domain
 * shares one record set, its refresh time and its random generator.
 */
using System;
using System.Collections.Generic;

namespace SeldaLix.Softswitch
{
    public class SrvDnsQueryManager
    {
        private Dictionary<string, SrvRecordsForDomain> _srvRecordsForDomains = new Dictionary<string, SrvRecordsForDomain>();

        /// <summary>
        /// On a miss the DNS query runs synchronously in the SrvRecordsForDomain constructor; if it
        /// throws, nothing is added and the next call queries again.
        /// </summary>
        public SrvRecordsForDomain GetSipSrvDnsRecordsSync(string domainName, DateTime nowUtc)
        {
            if (_srvRecordsForDomains.TryGetValue(domainName, out var res))
            {
                return res;
            }
            res = new SrvRecordsForDomain(domainName, nowUtc);
            _srvRecordsForDomains.Add(domainName, res);
            return res;
        }

        public void OnTimer_1S_sskThrad()
        {
            
        }

    }
}
