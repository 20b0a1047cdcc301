using System.Globalization;
using System.Text;
using System;

namespace Solsanex.SMPP.Logging
{
	/// <summary>
	/// Writes log to console.
	/// </summary>
	public class ConsoleLogger : ILog
	{
		private readonly LogLevel _minLevel;
		/// <summary>
		/// Name of the logger.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ConsoleLogger"/> class.
		/// </summary>
		/// <param name="loggerName">Name of the logger.</param>
		/// <param name="minLevel">The minimum log level.</param>
		public ConsoleLogger(string loggerName, LogLevel minLevel)
		{
			Name = loggerName;
			_minLevel = minLevel;
		}

		/// <summary>
		/// Determines whether the specified level is enabled.
		/// </summary>
		/// <param name="level">The level to check.</param>
		/// <returns>True whether the given level is enabled for logging.</returns>
		public bool IsEnabled(LogLevel level)
		{
			// Levels compare by enum order: anything at or above the minimum is written.
			return level >= _minLevel;
		}

		/// <summary>
		/// Writes log record.
		/// </summary>
		/// <param name="level">The level.</param>
		/// <param name="message">The message.</param>
		/// <param name="ex">The exception.</param>
		/// <param name="args">The arguments.</param>
		public void Write(LogLevel level, string message, Exception ex, params object[] args)
		{
			if (level < _minLevel) return;

			//managed thread id
			var tid = Environment.CurrentManagedThreadId;

			var sb = new StringBuilder();
			// The prefix is day.month.year and time, the level tag, the managed thread id
			// right-aligned to width 3, then the logger name in parentheses.
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0:dd.MM.yyyy HH:mm:ss}:{1}:{2,3}: ({3}) ", 
				DateTime.Now, GetLevelString(level), tid, this.Name);
			// The message is a format string: args fill its placeholders, and literal braces must
			// be doubled, or AppendFormat throws FormatException.
			sb.AppendFormat(CultureInfo.InvariantCulture, message, args);
			if (ex != null)
			{
				sb.Append(" Exception: ");
				sb.Append(ex);
			}
			// The record is built in full first, so it goes out in a single WriteLine call.
			Console.WriteLine(sb.ToString());
		}

		/// <summary>
		/// Gets the log level string value.
		/// </summary>
		/// <param name="level">The level.</param>
		/// <returns></returns>
		private static string GetLevelString(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Fatal:
					return "FATAL";
				case LogLevel.Error:
					return "ERROR";
				case LogLevel.Warning:
					// The trailing spaces keep every level tag five characters wide.
					return "WARN ";
				case LogLevel.Info:
					return "INFO ";
				case LogLevel.Debug:
					return "DEBUG";
				case LogLevel.Verbose:
					return "TRACE";
			}

			// Any level not listed gets an empty tag.
			return string.Empty;
		}
	}
}
