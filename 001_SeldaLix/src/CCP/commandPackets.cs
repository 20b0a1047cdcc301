/*
 * Encodes and decodes the bye exchange. A bye request carries the usual header and flags; when
 * flag bit 0 is set, an IPv4 endpoint follows. Decode reads that endpoint only under the flag and
 * otherwise leaves RedirectToServerEP null. The bye response is a bare four-byte packet whose
 * sequence bytes the responder copies from the request.
 */
using System;
using System.IO;
using System.Net;
using SeldaLix;
using SeldaLix.AppEngine;

namespace SeldaLix.CCP
{
    public class CcpByeRequestPacket
    {
        private const byte Flags_RedirectToServerEP = 0b00000001;

        public IPEndPoint RedirectToServerEP;

        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpByeRequest);
            writer.Write((UInt16)0);

            byte flags = 0;
            // The flag and the endpoint follow the same null check, so Decode's flag test matches
            // what was written.
            if (RedirectToServerEP != null)
            {
                flags |= Flags_RedirectToServerEP;
            }
            writer.Write(flags);

            if (RedirectToServerEP != null)
            {
                BinaryProcedures.EncodeIPEndPoint_ipv4(writer, RedirectToServerEP);
            }


            return ms.ToArray();
        }

        public static CcpByeRequestPacket Decode(byte[] udpData)
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            CcpByeRequestPacket packet = new CcpByeRequestPacket();

            byte flags = reader.ReadByte();

            // When the flag is clear the endpoint stays null, and CcpClient then reconnects to its
            // configured server.
            if ((Flags_RedirectToServerEP & flags) != 0)
            {
                packet.RedirectToServerEP = BinaryProcedures.DecodeIPEndPoint_ipv4(reader);
            }
            return packet;
        }
    }
    public class CcpByeResponsePacket
    {
        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpByeResponse);
            writer.Write((UInt16)0);

            byte flags = 0;
            writer.Write(flags);


            return ms.ToArray();
        }

        public static CcpByeResponsePacket Decode(byte[] udpData)
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            CcpByeResponsePacket packet = new CcpByeResponsePacket();

            reader.ReadByte();

            return packet;
        }
    }
}
