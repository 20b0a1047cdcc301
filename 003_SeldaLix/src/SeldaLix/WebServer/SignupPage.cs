using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class SignupPage
    {
        /// <summary>
        /// The child id is the parent id plus "_" plus the route type, so "Orig1" and "voice" give
        /// "Orig1_voice". Nothing here checks that the id is not already taken.
        /// </summary>
        private static OriginatorViewModel CreateChildOriginator(string tenantId, string parentOriginatorId, string routeType, string techPrefix, string authIpAddress)
        {
            var ovm = new OriginatorViewModel(MainViewModel.Instance.CallxmlEngine.SSK, MainViewModel.Instance.Originators, true)
            {
                _originatorId = parentOriginatorId + "_" + routeType,
                _parentOriginatorId = parentOriginatorId,
                _techPrefix = techPrefix,
                _enabled = true,
                TenantId = tenantId,
                _routeType = routeType,
                AuthIpAddresses = authIpAddress,
            };
            MainViewModel.Instance.Originators.OriginatorsForAllTenants.Add(ovm);
            return ovm;
        }
	}
}
