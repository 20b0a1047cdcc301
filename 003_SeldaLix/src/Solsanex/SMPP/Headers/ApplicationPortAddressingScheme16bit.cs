/*
 * User data header element whose 4-byte Data holds a destination port at offset 0 and an
 * originator port at offset 2, each read and written as a 16-bit value through BufferReader and
 * BufferWriter.
 */
#region Using Directive

using Solsanex.SMPP.Common;

#endregion

namespace Solsanex.SMPP.Headers
{
    public class ApplicationPortAddressingScheme16bit : UserDataHeader
    {
        public ApplicationPortAddressingScheme16bit()
        {
            IEI = InformationElementIdentifiers.ApplicationPortAddressingScheme16bit;
            // The port accessors assume at least 4 bytes; a shorter array assigned to Data later
            // leaves them without room.
            Data = new byte[4];
        }

        /// <summary>
        /// Chains to the parameterless constructor so IEI and the 4-byte Data exist before the
        /// setters write into it.
        /// </summary>
        public ApplicationPortAddressingScheme16bit(ushort destPort, ushort origPort) : this()
        {
            DestinationPort = destPort;
            OriginatorPort = origPort;
        }

        public ushort DestinationPort
        {
            get { return BufferReader.ReadShort(Data, 0); }
            set
            {
                BufferWriter.WriteUShort(value, Data, 0);
            }
        }
        
        public ushort OriginatorPort
        {
            get { return BufferReader.ReadShort(Data, 2); }
            set
            {
                BufferWriter.WriteUShort(value, Data, 2);
            }
        }
    }
}
