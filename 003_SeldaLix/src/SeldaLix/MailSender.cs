/*
 * Sends one email synchronously per Send call, using the server, sender, credentials, port and SSL
 * mode from StaticObjects settings. An optional attachment is added once the file can be opened,
 * and it can be deleted afterwards with retries. The completion callback gets null on success or
 * the exception on failure. BeginDispose sets a static flag that ends both retry loops early, and
 * Send itself never throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Mail;

namespace SeldaLix {
	public static class MailSender {
		/// <summary>
		/// Checked by both retry loops; once true, they stop on the next failure.
		/// </summary>
		private static bool disposing;
		public delegate void SendDelegate(string attachmentFileName, bool deleteFile, Parameters parameters);

		public static SendDelegate GetSendDelegate() {
			return new SendDelegate(Send);
		}

		public static void BeginDispose() {
			disposing= true;
		}

		public class Parameters {
			public readonly string to;
			public readonly string subject;
			public readonly string messageBody;
			public readonly OperationCompletedEventHandler mailSentEventHandler;
			public bool IsBodyHtml { get; set;}

			public string CC { get; set; }

			public Parameters(string to, string subject, string messageBody, OperationCompletedEventHandler mailSentEventHandler) {
				if(to==null)
					throw new ArgumentNullException("to");
				this.to= to;
				this.subject= subject;
				this.messageBody= messageBody;
				this.mailSentEventHandler= mailSentEventHandler;
			}

			/// <summary>
			/// to becomes UserInfo@Host. Only "subject" and "body" query parameters are used, and
			/// only %20, %0D and %0A are decoded: "subject=Hi%20there&amp;body=a%0Ab" gives "Hi
			/// there" and "a\nb". A parameter without '=' throws.
			/// </summary>
			public Parameters(Uri uri, OperationCompletedEventHandler mailSentEventHandler) {
				this.mailSentEventHandler= mailSentEventHandler;
				to= string.Format("{0}@{1}", uri.UserInfo, uri.Host);
				subject= "";
				messageBody= "";
				if(uri.OriginalString.Contains("?")) {
					// Both '?' and '&' separate parameters; empty pieces are skipped.
					foreach( string param in uri.OriginalString.Substring(uri.OriginalString.IndexOf('?')+1).Split( new char[]{ '?', '&'}) ) {
						if(!string.IsNullOrEmpty(param)) {
							int startIndex;
							startIndex= param.IndexOf('=');
							if(startIndex==-1)
								throw new Exception(string.Format("invalid uri '{0}'", uri));
							string paramName= param.Substring(0, startIndex);
							string paramValue= param.Substring(startIndex+1);
							paramValue= paramValue.Replace("%20", " ");
							paramValue= paramValue.Replace("%0D", "\r");
							paramValue= paramValue.Replace("%0A", "\n");
							switch(paramName) {
							case "subject":
								subject= paramValue;
								break;
							case "body":
								messageBody= paramValue;
								break;
							default:
								break;
							}
						}
					}
				}
			}
		}

		public static void Send(string attachmentFileName, bool deleteFile, Parameters parameters) {
			try {
				MailMessage message= null;
				SmtpClient smtp= null;
				try {
					if(Logs.LogLevel_flag_debug)
						Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "sending email to '{0}' (subject = '{1}', attachment = '{2}')", parameters.to, parameters.subject, attachmentFileName);
					string userName= StaticObjects.GetRequiredSettingsStringValue(SettingsNames.MailSenderUserName);
					string password;
					try {
						// If decrypting the stored password throws, the raw setting value is used.
						password= StaticObjects.DecryptDemoEventMessage(StaticObjects.GetSettingsStringValue(SettingsNames.MailSenderPassword));
					} catch(Exception) {
						password= StaticObjects.GetSettingsStringValue(SettingsNames.MailSenderPassword);
					}

					string serverName= StaticObjects.GetRequiredSettingsStringValue(SettingsNames.MailSenderServer);
					message= new MailMessage(StaticObjects.GetRequiredSettingsStringValue(SettingsNames.MailSenderFrom),
							parameters.to, parameters.subject, parameters.messageBody);
					message.IsBodyHtml = parameters.IsBodyHtml;
					if(!string.IsNullOrEmpty(parameters.CC))
						message.CC.Add(new MailAddress(parameters.CC));
					if(attachmentFileName!=null) {
						{
							// Opening the file for read checks that it is accessible. Failures are
							// retried every 2 s, and the 102nd failure is rethrown (about 200 s);
							// when disposing, the first failure is rethrown.
							int attempt= 0;
							for(; ; ) {
								try {
									new FileStream(attachmentFileName, FileMode.Open, FileAccess.Read).Close();
									break;
								} catch(Exception exc) {
									if(attempt++>100||disposing)
										throw exc;
									Thread.Sleep(2000);
								}
							}
						}
						message.Attachments.Add(new Attachment(attachmentFileName));
					}
					smtp= new SmtpClient(serverName);
					smtp.EnableSsl= true;
					int? serverPortObj= StaticObjects.GetSettingsIntValueNullable(SettingsNames.MailSenderServerPort);
					if(serverPortObj.HasValue)
						smtp.Port= serverPortObj.Value;
					if(!string.IsNullOrEmpty(password))
						smtp.Credentials= new NetworkCredential(userName, password);
					int? useSsl= StaticObjects.GetSettingsIntValueNullable(SettingsNames.MailSenderUseSsl);
					// With no MailSenderUseSsl setting, SSL is tried first, and plain text is
					// retried only when no credentials were set; otherwise the error propagates. A
					// set value enables SSL when nonzero.
					if(!useSsl.HasValue) {
						try {
							smtp.Send(message);
							
						} catch(Exception exc) {
							if(smtp.Credentials!=null)
								throw;
							Logs.WriteToLog(LogModule.ssk, null, LogLevel.Info, "failed to send email with SSL: {0}", exc);
							smtp.EnableSsl= false;
							smtp.Send(message);
						}
					} else {
						smtp.EnableSsl= useSsl.Value!=0;
						smtp.Send(message);
					}
					if(parameters.mailSentEventHandler!=null)
						parameters.mailSentEventHandler(null);
				} catch(Exception exc) {
					// Errors are logged and handed to the callback, not rethrown.
					Logs.OnException(exc, parameters, "sending email", true);
					if(parameters.mailSentEventHandler!=null)
						parameters.mailSentEventHandler(exc);
				} finally {
					// Disposing the message in finally, before the deletion loop, releases the
					// attachment's file handle.
					if(message!=null)
						message.Dispose();
					if(smtp!=null)
						smtp.Dispose();
				}
				// Runs even when sending failed. It waits 2 s before each try, for up to 101
				// tries, or stops after one failure when disposing, then logs the error.
				if(attachmentFileName!=null&&deleteFile) {
					int attempt= 0;
					for(; ; ) {
						try {
							System.Threading.Thread.Sleep(2000);
							File.Delete(attachmentFileName);
							Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "deleted attachment file '{0}'", (object) attachmentFileName);
							break;
						} catch(Exception deleteExc) {
							if(attempt++<100&&!disposing)
								continue;
							Logs.OnException(deleteExc, "MailSender", "deleting attachment", true);
							break;
						}
					}
				}
			} catch {
			}
		}
	}
}
