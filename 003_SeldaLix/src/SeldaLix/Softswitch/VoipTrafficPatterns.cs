using System;
using System.Collections.Generic;

namespace SeldaLix.Softswitch
{
    class VoipTrafficPatterns
    {
        /// <summary>
        /// VoipTrafficTypeModel does not override Equals or GetHashCode, so keys match only the
        /// same instance.
        /// </summary>
        Dictionary<VoipTrafficTypeModel, VoipTrafficAnalyser> _analysers;

        /// <summary>
        /// 'patterns' must be the same as those that were obtained at CallCreated event
        /// </summary>
        public void ProcessCallEnded(List<VoipTrafficTypeModel> patterns, DateTime dateCreated, string cli, string cld, TimeSpan answeredDuration)
        {
        }
    }

    class VoipTrafficTypeModel
    {
        public string trafficSourceId;
        public string cliPrefix;   // like 385 for 385958...
        public string cldPrefix;
    }

    class VoipTrafficAnalyser
    {

    }
}
