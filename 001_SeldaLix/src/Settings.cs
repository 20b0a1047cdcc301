using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldaLix
{
	/// <summary>
	/// Names of the settings; on the command line a name is followed by its value ("Mode csac"),
	/// in the cfg file a line reads "Name=Value".
	/// </summary>
	public enum SettingsNames
	{
		Mode,
		CustomServerHost,
		CustomServerPort,
		UploadLimit,
		DownloadLimit,
		DowntimeThreshold_NoReceivedPacketsTime,
		DowntimeThreshold_Rtt,
		DowntimeThreshold_PacketLoss,
		DowntimeThreshold_InstantJitter,
		DowntimeThreshold_Rfc3550Jitter,
		MinimizedGui,
		ShowAdvancedGui,
		CenterHost,
		CenterPort,

		// the public servers of the third-party modes (2, 3, 5), so that a run can point them at this machine
		SubtCoordinatorsHost,
		SubtCoordinatorsPort,
		PingServers,
		HttpDownloadServers,
		HttpUploadServers,

		// console start
		Duration,
		ExportCsv,
		ExportCompressedCsv,
	}

	/// <summary>
	/// Command line over the cfg file: a value given on the command line wins.
	/// </summary>
	public class Settings
	{
		readonly Dictionary<SettingsNames, string> _values = new Dictionary<SettingsNames, string>();

		public Settings(string[] args, string cfgFile)
		{
			var cfgPath = cfgFile == null ? null : File.Exists(cfgFile) ? cfgFile : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cfgFile);
			if (cfgPath != null && File.Exists(cfgPath))
				foreach (var line in File.ReadAllLines(cfgPath))
				{
					var l = line.Trim();
					var pos = l.IndexOf('=');
					if (l.StartsWith("#") || pos <= 0) continue;
					if (TryParseName(l.Substring(0, pos).Trim(), out SettingsNames n)) _values[n] = l.Substring(pos + 1).Trim();
				}

			for (int i = 0; i < args.Length; i++)
			{
				if (!TryParseName(args[i], out SettingsNames n)) continue;
				// a name without a value (the next word is a name, or none) is a flag with an empty value
				if (i + 1 < args.Length && !TryParseName(args[i + 1], out _)) _values[n] = args[++i];
				else _values[n] = "";
			}
		}

		static bool TryParseName(string s, out SettingsNames name)
		{
			s = s.TrimStart('-', '/');
			return Enum.TryParse(s, true, out name) && !s.All(char.IsDigit);
		}

		public string GetValue(SettingsNames name)
		{
			return _values.TryGetValue(name, out string v) ? v : null;
		}

		public bool? GetBooleanValue(SettingsNames name)
		{
			var v = GetValue(name)?.ToLowerInvariant();
			if (v == null) return null;
			if (v == "" || v == "1" || v == "true" || v == "yes" || v == "on") return true;
			if (v == "0" || v == "false" || v == "no" || v == "off") return false;
			return null;
		}

		public ushort? GetUInt16Value(SettingsNames name)
		{
			return ushort.TryParse(GetValue(name), out ushort v) ? v : (ushort?)null;
		}
	}
}
