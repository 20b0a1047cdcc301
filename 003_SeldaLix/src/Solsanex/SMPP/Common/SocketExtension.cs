using Solsanex.SMPP.Logging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Common
{
    /// <summary>
    /// Helpers for classifying socket failures and for connecting with a timeout.
    /// </summary>
    static class SocketExtension
    {
        /// <summary>
        /// Writes information about socket error to log.
        /// </summary>
        /// <param name="socketError">Error.</param>
        /// <param name="log">Log for write information.</param>
        /// <param name="ex">Exception that caused the error.</param>
        /// <param name="prefix">Prefix text in log message.</param>
        internal static void WriteToLog(this SocketError socketError, ILog log, Exception ex, string prefix = "")
        {
            //Ignore success and unkown error
            if ((int)socketError <= (int)SocketError.Success)
                return;

            // Expected disconnect conditions are logged at Debug without the exception. Any other
            // error goes to Error with the exception attached.
            switch (socketError)
            {
                case SocketError.ConnectionAborted:
                    log.Debug(string.Format("{0}Software caused connection abort. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
                case SocketError.ConnectionReset:
                    log.Debug(string.Format("{0}Connection reset by peer. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
                case SocketError.Shutdown:
                    log.Debug(string.Format("{0}Socket has already been closed. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
                case SocketError.TimedOut:
                    log.Debug(string.Format("{0}Unable to read data from the transport connection. Timeout. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
                case SocketError.NotSocket:
                    log.Debug(string.Format("{0}A socket operation was attempted on a non-socket. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
                case SocketError.Interrupted:
                    log.Debug(string.Format("{0}A blocking socket was canceled. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
                default:
                    log.Error(ex, string.Format("{0}Socket error. ErrorCode: {1}.", prefix, (int)socketError));
                    break;
            }
        }

        /// <summary>
        /// Gets error from exception.
        /// </summary>
        /// <param name="ex">Any exception.</param>
        /// <param name="socketError">Returned socket error.</param>
        /// <returns>true if exception contain exception of type socket.</returns>
        internal static bool TryGetSocketError(this System.Exception ex, out SocketError socketError)
        {
            // When the method returns false, socketError stays Success, which WriteToLog ignores.
            socketError = SocketError.Success;

            // Only one level of AggregateException is unwrapped, and only its InnerException is
            // examined.
            if (ex is AggregateException)
                ex = ex.InnerException;

            if (ex is SocketException)
            {
                socketError = ((SocketException)ex).SocketErrorCode;
                return true;
            }
            else if (ex is System.IO.IOException)
            {
                // An IOException counts only when its direct inner exception is a SocketException.
                SocketException sex = ex.InnerException as SocketException;
                if (sex != null)
                {
                    socketError = sex.SocketErrorCode;
                    return true;
                }
            }

            return false;
        }

        internal static async Task ConnectAsync(this Socket socket, EndPoint endPoint,
          TimeSpan connectionTimeout)
        {
            // Mono's Socket.BeginConnect cannot take a DnsEndPoint, so the host name is resolved here.
            if (endPoint is DnsEndPoint dns)
                endPoint = new IPEndPoint(System.Array.Find(await Dns.GetHostAddressesAsync(dns.Host).ConfigureAwait(false), a => a.AddressFamily == dns.AddressFamily || dns.AddressFamily == AddressFamily.Unspecified), dns.Port);
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var connectTask = Task.Factory.FromAsync(
                  (targetEndpoint, callback, state) => ((Socket)state).BeginConnect(targetEndpoint, callback, state),
                  asyncResult => ((Socket)asyncResult.AsyncState).EndConnect(asyncResult),
                  endPoint,
                  state: socket);
                var timeoutTask = Task.Delay(connectionTimeout, timeoutCancellationTokenSource.Token);

                // Cancelling the delay releases its timer once the connect finishes first. A
                // failed connect rethrows here without closing the socket.
                if (await Task.WhenAny(connectTask, timeoutTask) == connectTask)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await connectTask;
                    // A connect that completed without leaving the socket connected is treated
                    // like a timeout.
                    if (socket.Connected) return;
                }

                //Close any socket started an async connection attempt if the timeout is surpassed
                //Closing the socket while connecting will cause a SocketErrorCode of OperationAborted
                socket.Close();
                // The socket is unusable after Close. Callers receive TimedOut, while any other
                // connect failure observed here propagates instead.
                try
                {
                    //Unobserved exceptions need to be handled to avoid crashing the process
                    await connectTask;
                }
                catch (SocketException sex) when (sex.SocketErrorCode == SocketError.OperationAborted)
                {
                }
                catch (ObjectDisposedException)
                {
                }

                throw new SocketException((int)SocketError.TimedOut);
            }
        }
    }
}
