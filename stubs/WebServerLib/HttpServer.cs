// Stands in for the third-party HTTP server library: the server itself, over System.Net.HttpListener.
// Each request is read in full, handed to RequestReceived on a pool thread (the handler runs on that one
// thread from start to end), and the collected response is sent when the handler returns.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WebServerLib.Exceptions;

namespace WebServerLib
{
    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(IHttpRequest request, IHttpResponse response)
        {
            Request = request;
            Response = response;
        }

        public IHttpRequest Request { get; private set; }
        public IHttpResponse Response { get; private set; }
    }

    public class HttpServer : IDisposable
    {
        HttpListener _listener;
        Thread _acceptThread;

        /// <summary>
        /// Fills in the response for each request. An UnauthorizedException from it is answered with
        /// 401, any other exception with 500 and its message.
        /// </summary>
        public event EventHandler<RequestEventArgs> RequestReceived;

        public IPAddress Address { get; private set; }
        /// <summary>The port listened on; a free one is chosen when Start is given 0.</summary>
        public int Port { get; private set; }

        /// <summary>
        /// Listens on the address (IPAddress.Any: every address) and port.
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(address, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = address;
            Port = port;

            string host = address.Equals(IPAddress.Any) ? "+" : address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://" + host + ":" + port + "/");
            _listener.Start();

            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "WebServerLib.HttpServer" };
            _acceptThread.Start(_listener);
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        void AcceptLoop(object state)
        {
            var listener = (HttpListener)state;
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                ThreadPool.QueueUserWorkItem(ProcessContext, context);
            }
        }

        void ProcessContext(object state)
        {
            var context = (HttpListenerContext)state;
            try
            {
                var request = new HttpRequest(context.Request);
                var response = new HttpResponse();
                try
                {
                    var handler = RequestReceived;
                    if (handler == null)
                        response.Status = HttpStatusCode.NotFound;
                    else
                        handler(this, new RequestEventArgs(request, response));
                }
                catch (UnauthorizedException ex)
                {
                    response = new HttpResponse { Status = HttpStatusCode.Unauthorized, ContentType = "text/plain" };
                    response.Write(ex.Message);
                }
                catch (Exception ex)
                {
                    response = new HttpResponse { Status = HttpStatusCode.InternalServerError, ContentType = "text/plain" };
                    response.Write(ex.Message);
                }
                response.SendTo(context.Response);
            }
            catch (Exception)
            {
                // The client went away while the request was read or the answer sent.
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }
    }
}
