/*
 * Creates the SMPP subsystem as a single process-wide instance: the constructor gives the Solsanex
 * SMPP library its license and logger factory, then builds the CDR, Esmes, Mcs, SmppServers and
 * SmsCampaigns components. Work from any thread is queued with EnqueueInSSKThread and run by the
 * 10 ms timer, so handlers such as ReceivedSms run on that thread. The one-second tick is
 * forwarded to Mcs and SmsCampaigns. Logger maps the library's log calls onto the application's
 * Logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SeldaLix.SMPP
{
	public class SmppModule: IDisposable
	{
		public static SmppModule Instance { get; private set; }

		public Esmes Esmes { get; private set; }
		public Mcs Mcs { get; private set; }
		public SmppServers SmppServers { get; private set; }
		public SmsCampaigns SmsCampaigns { get; private set; }
		public SmsCdr Cdr { get; private set; }

		public SmppModule()
		{
			// A second instance throws; Dispose clears Instance so a new one can be created.
			if(Instance!=null)
				throw new InvalidOperationException();

			Instance=this;

			var license= "-----BEGIN SOLSANEX LICENSE------\r\n" +
				"YOUR_SOLSANEX_LICENSE_KEY\r\n" +
				"-----END SOLSANEX LICENSE--------\r\n";
			Solsanex.SMPP.LicenseManager.SetLicense(license);
			Solsanex.SMPP.Logging.LogManager.SetLoggerFactory(new LogFactory());

			Cdr=new SmsCdr();
			this.Esmes=new Esmes();
			this.Mcs=new Mcs();
			this.SmppServers=new SmppServers();
			this.SmsCampaigns=new SmsCampaigns();
		}

		public void Dispose()
		{
			this.Mcs.Dispose();
			this.SmppServers.Dispose();
			this.SmsCampaigns.Dispose();
			Instance=null;
		}

		private LinkedList<Action> _sskThreadQueue=new LinkedList<Action>();

		public void EnqueueInSSKThread(Action cb)
		{
			lock(_sskThreadQueue)
			{
				// A count above 10000 throws: with 10000 queued, one more is accepted, giving
				// 10001, and the next call throws OverflowException to the caller.
				if(_sskThreadQueue.Count>10000)
					throw new OverflowException("ssk thread queue is overloaded");

				_sskThreadQueue.AddLast(cb);
			}
		}

		public void OnTimer10ms_sskThread()
		{
			List<System.Action> queueCopy;
			lock(_sskThreadQueue)
			{
				// The queue is swapped out under the lock and run outside it, so callbacks can
				// enqueue more work, which runs on the next tick.
				queueCopy=_sskThreadQueue.ToList();
				_sskThreadQueue.Clear();
			}

			foreach(var x in queueCopy)
			{
				try
				{
					x.Invoke();
				}
				catch(Exception exc)
				{
					// A failing callback is logged and the rest of the batch still runs.
					Logs.OnException(exc, null, null, true);
				}
			}
		}

		public void OnTimer1s_sskThread()
		{
			this.Mcs.OnTimer1s_sskThread();
			this.SmsCampaigns.OnTimer1s_sskThread();
		}

		public event Action<Sms> ReceivedSms;

		public void OnReceivedSms(Sms sms)
		{
			// Subscribers are read when the queued action runs, on the timer thread.
			this.EnqueueInSSKThread(()=>
				{
					this.ReceivedSms?.Invoke(sms);
				});
		}
	}

	class LogFactory: Solsanex.SMPP.Logging.ILogFactory
	{
		public Solsanex.SMPP.Logging.ILog GetLogger(string loggerName)
		{
			return new Logger(loggerName);
		}
	}

	class Logger: Solsanex.SMPP.Logging.ILog
	{
		readonly string _loggerName;
		public Logger(string loggerName)
		{
			_loggerName = loggerName;
		}

		static LogLevel LogLevelToS3(Solsanex.SMPP.Logging.LogLevel level)
		{
			// All, Verbose and Debug map to Debug; any other value throws ArgumentException.
			switch (level)
			{
			case Solsanex.SMPP.Logging.LogLevel.All:
				return LogLevel.Debug;
			case Solsanex.SMPP.Logging.LogLevel.Verbose:
				return LogLevel.Debug;
			case Solsanex.SMPP.Logging.LogLevel.Debug:
				return LogLevel.Debug;
			case Solsanex.SMPP.Logging.LogLevel.Info:
				return LogLevel.Info;
			case Solsanex.SMPP.Logging.LogLevel.Warning:
				return LogLevel.Warning;
			case Solsanex.SMPP.Logging.LogLevel.Error:
				return LogLevel.Error;

			default:
				throw new ArgumentException();
			}
		}

		public bool IsEnabled(Solsanex.SMPP.Logging.LogLevel level)
		{
			// Enabled when the mapped level is not above the configured Logs level in enum order.
			return LogLevelToS3(level)<=Logs.Log.Level;
		}

		public void Write(Solsanex.SMPP.Logging.LogLevel level, string message, Exception ex, params object[] args)
		{
			if (!IsEnabled(level))
				return;

			// The library message is formatted with its args, and the exception text is appended
			// when present.
			Logs.WriteToLog(LogModule.smpp, this._loggerName, LogLevelToS3(level), "{0}{1}", string.Format(message, args), ex!=null ? ", exc: " + ex.ToString() : "");
		}
	}
}
