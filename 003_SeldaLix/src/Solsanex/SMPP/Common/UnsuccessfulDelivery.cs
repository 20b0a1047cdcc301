/*
 * Pairs a destination address with the command status it failed with.
 */
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Common
{
    public class UnsuccessfulDelivery
    {
        public SmeAddress DestinationAddress { get; set; }

        public CommandStatus ErrorStatus { get; set; }
    }
}
