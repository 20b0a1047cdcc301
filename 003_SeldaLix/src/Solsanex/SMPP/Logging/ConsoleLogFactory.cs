namespace Solsanex.SMPP.Logging
{
	/// <summary>
	/// Console log factory. Doesn't create separate log file for each Smpp connection.
	/// </summary>
	public class ConsoleLogFactory : ILogFactory
	{
		private readonly LogLevel _minLevel;

		/// <summary>
		/// Initializes a new instance of the <see cref="ConsoleLogFactory"/> class.
		/// </summary>
		/// <param name="minLevel">The minimum log level, which is written into console.</param>
		public ConsoleLogFactory(LogLevel minLevel)
		{
			_minLevel = minLevel;
		}

		/// <summary>
		/// Gets the ILog implementation instance associated with the specified name.
		/// </summary>
		/// <param name="loggerName">Name of the logger.</param>
		/// <returns>ILog implementation instance.</returns>
		public ILog GetLogger(string loggerName)
		{
			// Each call creates a new logger, and every logger shares this factory's minimum level
			// and writes to the one console.
			return new ConsoleLogger(loggerName, _minLevel);
		}
	}
}
