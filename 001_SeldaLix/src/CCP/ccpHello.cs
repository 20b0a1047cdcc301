/*
 * Encodes and decodes the hello exchange that opens a client session. Both packets start with the
 * common header: a type byte, two bytes that SendRequestAsync overwrites with the request
 * sequence, then a flags byte. Decode starts reading at offset 3, so it skips the type and
 * sequence. Optional parts are present only when a flag bit or the response code says so, and
 * Decode uses the same conditions to find where the next field starts.
 */
using SeldaLix.AppEngine;
using System;
using System.IO;
using System.Net;

namespace SeldaLix.CCP
{
    /// <summary>
    /// Layout after the header: flags, 8-byte timestamp, two 32-byte hashes when flag bit 0 is set,
    /// 16-byte instance GUID, product byte, 4-byte compilation time, then the environment info;
    /// without the hashes the fixed part is 33 bytes, with them 97.
    /// </summary>
    public class CcpHelloRequestPacket
    {
        private const byte Flags_MustBeZero = 0b11100000;
        private const byte Flags_LicenseKeyExists = 0b00000001;

        public Int64 Timestamp64;
        public byte[] LicenseKeySha256;
        public byte[] LicenseKeyWithSaltSha256;
        public Guid InstanceId;
        public CcpProductType ProductType;
        public DateTime SoftwareCompilationDateTimeUtc;
        public EnvironmentInfo EnvironmentInfo;

        public DateTime Timestamp => MiscProcedures.Int64ticksToDateTime(Timestamp64);

        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpHelloRequest);
            writer.Write((Int16)0);
            byte flags = 0;
            // Only LicenseKeySha256 decides the flag, and the salted hash is written beside it, so
            // both must be set together.
            if (LicenseKeySha256 != null)
            {
                flags |= Flags_LicenseKeyExists;
            }
            writer.Write(flags);
            writer.Write(Timestamp64);
            if (LicenseKeySha256 != null)
            {
                // Both arrays are SHA-256 hashes (32 bytes each), as Decode reads them.
                writer.Write(LicenseKeySha256);
                writer.Write(LicenseKeyWithSaltSha256);
            }
            writer.Write(InstanceId.ToByteArray());
            writer.Write((byte)ProductType);
            // The compilation time travels as 32-bit seconds from MiscProcedures, while the
            // timestamp keeps its 64-bit tick form.
            writer.Write(MiscProcedures.DateTimeToUint32seconds(SoftwareCompilationDateTimeUtc));

            EnvironmentInfo.Encode(writer);

            return ms.ToArray();
        }

        public static CcpHelloRequestPacket Decode(
            byte[] udpData
        )
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            var result = new CcpHelloRequestPacket();
            byte flags = reader.ReadByte();
            result.Timestamp64 = reader.ReadInt64();
            if ((flags & Flags_LicenseKeyExists) != 0)
            {
                result.LicenseKeySha256 = reader.ReadBytes(32);
                result.LicenseKeyWithSaltSha256 = reader.ReadBytes(32);
            }
            result.InstanceId = new Guid(reader.ReadBytes(16));
            result.ProductType = (CcpProductType)reader.ReadByte();
            result.SoftwareCompilationDateTimeUtc = MiscProcedures.Uint32secondsToDateTime(reader.ReadUInt32());
            result.EnvironmentInfo = EnvironmentInfo.Decode(reader);

            return result;
        }
    }

    /// <summary>
    /// Layout: header, flags with bit 0 for RequestRawMeasurements, response code byte, and an IPv4
    /// endpoint only for UseAnotherServer; a response without a redirect is 5 bytes.
    /// </summary>
    public class CcpHelloResponsePacket
    {
        private const byte Flags_RequestRawMeasurements = 0b00000001;

        public bool RequestRawMeasurements;

        public CcpServerResponseCode ResponseCode;

        public IPEndPoint RedirectToServerEP;

        public byte[] Encode()
        {
            BinaryProcedures.CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer);

            writer.Write((byte)PacketTypes.CcpHelloResponse);
            writer.Write((Int16)0);
            byte flags = 0;
            if (RequestRawMeasurements)
            {
                flags |= Flags_RequestRawMeasurements;
            }
            writer.Write(flags);
            writer.Write((byte)ResponseCode);
            // The endpoint depends on the code rather than on a flag bit, so Decode reads it under
            // the same condition.
            if (ResponseCode == CcpServerResponseCode.UseAnotherServer)
            {
                BinaryProcedures.EncodeIPEndPoint_ipv4(writer, RedirectToServerEP);
            }

            return ms.ToArray();
        }

        public static CcpHelloResponsePacket Decode(
            byte[] udpData
        )
        {
            BinaryReader reader = BinaryProcedures.CreateBinaryReader(udpData, 3); // because 3 first bytes were already consumed

            var result = new CcpHelloResponsePacket();
            byte flags = reader.ReadByte();
            if ((flags & Flags_RequestRawMeasurements) != 0)
            {
                result.RequestRawMeasurements = true;
            }
            result.ResponseCode = (CcpServerResponseCode)reader.ReadByte();
            if (result.ResponseCode == CcpServerResponseCode.UseAnotherServer)
            {
                result.RedirectToServerEP = BinaryProcedures.DecodeIPEndPoint_ipv4(reader);
            }

            return result;
        }
    }
    
}
