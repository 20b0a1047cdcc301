using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// Supplies credentials and registration decisions to the sip stack.
    /// </summary>
    [ComVisible(true), Guid("CF89BF0D-391D-4983-BE6F-CCDFDE766C83")]
    public interface IRegisterAuthServer
    {
        // called from threads other than GUI one
        string GetUserPassword(string userName);
        // called from threads other than GUI one
        StatusCode OnUserRegistered(string userName, string contact, int expires, 
            string sipCallId, string lineReqUriHost, int requestPacketDstPort);
        // called when test from sip,host,hostPort desired
        bool AcceptInviteFromOriginatorWithFurtherAuthentication(string ipAddress,
            string from, string to, bool testCallFromHeaderExists);
    }
}
