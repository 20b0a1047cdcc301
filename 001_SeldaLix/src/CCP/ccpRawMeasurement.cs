/*
 * Encodes and decodes the raw measurement report and its ack. The ack is the usual four-byte
 * header with an empty flags byte. The report has no flags byte: after the type and the two
 * sequence bytes, the measurement's own encoding starts at offset 3, where Decode begins reading
 * it.
 */
using System;
using System.IO;
using SeldaLix.AppEngine;

namespace SeldaLix.CCP
{
    public class CcpRawMeasurementReportAckPacket
    {
        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpRawMeasurementReportAck);
            writer.Write((UInt16)0);

            byte flags = 0;
            writer.Write(flags);

            return ms.ToArray();
        }

        public static CcpRawMeasurementReportAckPacket Decode(byte[] udpData)
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            CcpRawMeasurementReportAckPacket packet = new CcpRawMeasurementReportAckPacket();

            reader.ReadByte();

            return packet;
        }
    }
    /// <summary>
    /// CcpClient.SendRawMeasurementAsync sends this and waits for the ack.
    /// </summary>
    public class CcpRawMeasurementReportPacket
    {
        public Measurement Measurement;

        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpRawMeasurementReport);
            writer.Write((UInt16)0);
            // Measurement must be set; its encoding fills the rest of the packet.
            Measurement.Encode(writer);

            return ms.ToArray();
        }

        public static CcpRawMeasurementReportPacket Decode(byte[] udpData)
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            var result = new CcpRawMeasurementReportPacket
            {
                Measurement = Measurement.Decode(reader)
            };
            return result;
        }
    }

}
