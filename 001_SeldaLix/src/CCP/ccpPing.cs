/*
 * Encodes and decodes the ping and pong packets, each four bytes: a type byte, two zero bytes that
 * are overwritten with the request sequence when sent or copied from the request when replying,
 * and a zero flags byte. Decode skips the first three bytes and reads and discards the flags, so a
 * packet shorter than four bytes makes it throw.
 */
using System;
using System.IO;

namespace SeldaLix.CCP
{
    public class CcpPingPacket
    {
        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpPing);
            writer.Write((UInt16)0);

            byte flags = 0;
            writer.Write(flags);

            return ms.ToArray();
        }

        public static CcpPingPacket Decode(byte[] udpData)
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            CcpPingPacket packet = new CcpPingPacket();

            // Read only to consume the flags byte, since ping defines no flag bits.
            reader.ReadByte();

            return packet;
        }
    }
    public class CcpPongPacket
    {
        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpPong);
            writer.Write((UInt16)0);

            byte flags = 0;
            writer.Write(flags);

            return ms.ToArray();
        }

        public static CcpPongPacket Decode(byte[] udpData)
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            CcpPongPacket packet = new CcpPongPacket();

            reader.ReadByte();

            return packet;
        }
    }
}
