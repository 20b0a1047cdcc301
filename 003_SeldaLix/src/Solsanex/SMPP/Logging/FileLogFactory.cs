namespace Solsanex.SMPP.Logging
{
	/// <summary>
	/// Creates FileLogger, which writes log to the log file.
	/// </summary>
	public class FileLogFactory : ILogFactory
	{
		private readonly string _filePath;
		private readonly LogLevel _minLevel;

		/// <summary>
		/// Initializes a new instance of the <see cref="FileLogFactory"/> class.
		/// </summary>
		/// <param name="filePath">The file path to the log file.</param>
		/// <param name="minLevel">The minimum log level, which will be written into the log.</param>
		public FileLogFactory(string filePath, LogLevel minLevel)
		{
			_filePath = filePath;
			_minLevel = minLevel;
		}

		/// <summary>
		/// Gets the ILog implementation instance associated with the specified name.
		/// </summary>
		/// <param name="loggerName">Name of the logger.</param>
		/// <returns>ILog implementation instance</returns>
		public ILog GetLogger(string loggerName)
		{
			// Every logger created here gets the same file path and the same minimum level; only
			// the name differs.
			return new FileLogger(_filePath, _minLevel, loggerName);
		}
	}
}
