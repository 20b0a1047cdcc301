using System;
using System.IO;

namespace SeldaLix
{
	public enum OsType : byte { unknown = 0, windows = 1, linux = 2, macOs = 3 }

	/// <summary>
	/// Describes the device the program runs on; part of the CCP hello.
	/// </summary>
	public class EnvironmentInfo
	{
		public OsType OsType;
		public string OsVersionString;
		public string DeviceModelInfo;
		public string DeviceId;

		public static EnvironmentInfo GetLocal()
		{
			var platform = Environment.OSVersion.Platform;
			return new EnvironmentInfo
			{
				OsType = platform == PlatformID.Win32NT ? OsType.windows : platform == PlatformID.MacOSX ? OsType.macOs : platform == PlatformID.Unix ? OsType.linux : OsType.unknown,
				OsVersionString = Environment.OSVersion.VersionString,
				DeviceModelInfo = (Environment.Is64BitOperatingSystem ? "x64" : "x86") + " " + Environment.ProcessorCount + " cpu",
				DeviceId = Environment.MachineName,
			};
		}

		public void Encode(BinaryWriter writer)
		{
			writer.Write((byte)OsType);
			BinaryProcedures.EncodeString1ASCII(writer, OsVersionString, true);
			BinaryProcedures.EncodeString1ASCII(writer, DeviceModelInfo, true);
			BinaryProcedures.EncodeString1ASCII(writer, DeviceId, true);
		}
		public static EnvironmentInfo Decode(BinaryReader reader)
		{
			return new EnvironmentInfo
			{
				OsType = (OsType)reader.ReadByte(),
				OsVersionString = BinaryProcedures.DecodeString1ASCII(reader),
				DeviceModelInfo = BinaryProcedures.DecodeString1ASCII(reader),
				DeviceId = BinaryProcedures.DecodeString1ASCII(reader),
			};
		}
	}
}
