// Stand-in for the SMPP library's session owner shared by SmppClient, SmppServerClient and the outbind clients:
// status, bind event, enquire_link timer, inactivity/session-init timeouts, request sending, unbind/data_sm/enquire_link handlers, disconnect.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.Metrics;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP
{
	public abstract class SmppClientBase : ILogProvider, IDisposable
	{
		private SmppSession _session;
		private ISmppClientMetrics _lastMetrics;
		private int _disposed;

		public string Name { get; }
		public ILog Logger { get; }
		public ConnectionStatus Status { get; internal set; }
		public EndPoint RemoteEndPoint { get; internal set; }
		public EndPoint LocalEndPoint { get; internal set; }
		public string SystemID { get; internal set; }
		public string SystemType { get; set; }
		public SmeAddress EsmeAddress { get; set; }
		public byte InterfaceVersion { get; set; } = 0x34;
		public EncodingMapper EncodingMapper { get; }
		public ISequenceGenerator SequenceGenerator { get; set; } = new SequenceGenerator();
		public int? SendBufferSize { get; set; }
		public int? ReceiveBufferSize { get; set; }

		/// <summary>Interval of silence after which an enquire_link is sent while bound; zero or less turns it off.</summary>
		public TimeSpan EnquireInterval { get; set; } = TimeSpan.FromSeconds(60);

		/// <summary>Set while the session is bound.</summary>
		public ManualResetEventSlim BoundEvent { get; } = new ManualResetEventSlim(false);

		public ISmppClientMetrics Metrics => _session?.Metrics ?? _lastMetrics;

		public event DisconnectedEventHandler evDisconnected;
		public event UnBindEventHandler evUnBind;
		public event DataSmEventHandler evDataSm;
		public event EnquireLinkEventHandler evEnquireLink;

		protected SmppClientBase(string name, EncodingMapper encodingMapper)
		{
			Name = name;
			EncodingMapper = encodingMapper;
			Logger = LogManager.GetLogger(name);
			Status = ConnectionStatus.Closed;
		}

		internal SmppSession GetSession() => _session;

		protected internal void CheckDisposed()
		{
			if (_disposed != 0)
				throw new ObjectDisposedException(GetType().FullName);
		}

		internal virtual void AddSession(SmppSession session)
		{
			var old = Interlocked.Exchange(ref _session, session);
			if (old != null && old != session)
				old.Dispose();
			session.SequenceGenerator = SequenceGenerator;
			RemoteEndPoint = session.Connection.RemoteEndPoint;
			LocalEndPoint = session.Connection.LocalEndPoint;
			Status = ConnectionStatus.Open;
			session.Events.OnClose += closed =>
			{
				if (closed == _session)
					OnDisconnected();
				return Task.CompletedTask;
			};
			session.RegisterRequestHandler(CommandSet.EnquireLink, req =>
			{
				var enquireLink = (EnquireLink)req;
				enquireLink.Response = new EnquireLinkResp(enquireLink);
				try
				{
					evEnquireLink?.Invoke(this, enquireLink);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Failed to handle EnquireLink");
				}
				return enquireLink.Response;
			});
			session.RegisterRequestHandler(CommandSet.Unbind, req =>
			{
				var unBind = (UnBind)req;
				unBind.Response = new UnBindResp(unBind);
				OnUnBind(unBind);
				return unBind.Response;
			});
			session.RegisterRequestHandler(CommandSet.DataSm, req =>
			{
				var dataSm = (DataSm)req;
				dataSm.Response = new DataSmResp(dataSm);
				OnDataSm(dataSm);
				return dataSm.Response;
			});
		}

		/// <summary>Sends a request on the session and waits for its response (a NOCONN/UNBOUND response when it cannot be sent).</summary>
		internal async Task<TResponse> SendRequestAsync<TRequest, TResponse>(TRequest request)
			where TRequest : SmppRequest<TResponse>
			where TResponse : SmppResponse<TRequest>
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			CheckDisposed();
			request.SetClient(this);
			var session = _session;
			CommandStatus failure = CommandStatus.ESME_ROK;
			if (session == null || Status == ConnectionStatus.Closed)
				failure = CommandStatus.SMPPCLIENT_NOCONN;
			else if (Status != ConnectionStatus.Bound && Status != ConnectionStatus.Outbound && !(request is Bind) && !(request is UnBind) && !(request is EnquireLink))
				failure = CommandStatus.SMPPCLIENT_UNBOUND;
			if (failure != CommandStatus.ESME_ROK)
			{
				var response = request.CreateResponse(failure);
				Log.SendRequestFailed(this, response);
				return response;
			}
			return await session.SendRequestAsync<TRequest, TResponse>(request).ConfigureAwait(false);
		}

		/// <summary>Sends unbind; on success the session stays connected but unbound.</summary>
		public async Task<UnBindResp> UnbindAsync()
		{
			var response = await SendRequestAsync<UnBind, UnBindResp>(new UnBind()).ConfigureAwait(false);
			if (response.Header.Status == CommandStatus.ESME_ROK)
				SetUnbound();
			return response;
		}

		private void SetUnbound()
		{
			if (Status == ConnectionStatus.Bound || Status == ConnectionStatus.Outbound)
				Status = ConnectionStatus.Open;
			BoundEvent.Reset();
		}

		internal virtual void OnUnBind(UnBind data, bool hasSubscription = false)
		{
			SetUnbound();
			try
			{
				if (evUnBind.HasExternalSubscriptions() || hasSubscription)
					evUnBind?.Invoke(this, data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to handle UnBind");
			}
		}

		internal virtual void OnDataSm(DataSm data, bool hasParentSubscription = false)
		{
			try
			{
				var handler = evDataSm;
				if (!handler.HasExternalSubscriptions() && !hasParentSubscription)
				{
					data.Response.Header.Status = CommandStatus.ESME_RINVCMDID;
					Logger.Warn("No event handler found for received PDU: {0}", data);
					return;
				}
				handler?.Invoke(this, data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to handle DataSm");
				data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
			}
		}

		/// <summary>Sends enquire_link after each <see cref="EnquireInterval"/> without received PDUs; a link that does not answer is closed.</summary>
		internal void StartEnquireLink()
		{
			var session = _session;
			if (session == null || EnquireInterval <= TimeSpan.Zero)
				return;
			session.RunOnTimeout(EnquireInterval, OnEnquireLinkTimeout).Forget();
		}

		private async Task OnEnquireLinkTimeout(SmppSession session)
		{
			if (session != _session || (Status != ConnectionStatus.Bound && Status != ConnectionStatus.Outbound))
				return;
			var response = await SendRequestAsync<EnquireLink, EnquireLinkResp>(new EnquireLink()).ConfigureAwait(false);
			if (response.Header.Status == CommandStatus.SMPPCLIENT_RCVTIMEOUT)
			{
				Logger.Warn("{0} No response to enquire_link. Closing the connection.", session);
				await session.CloseAsync().ConfigureAwait(false);
				return;
			}
			StartEnquireLink();
		}

		/// <summary>Closes the session when no PDU arrives within the timeout.</summary>
		internal void StartInactivityTimeout(TimeSpan timeout)
		{
			var session = _session;
			if (session == null || timeout <= TimeSpan.Zero)
				return;
			session.RunOnTimeout(timeout, async s =>
			{
				Log.InactivityTimeout(s);
				await s.CloseAsync().ConfigureAwait(false);
			}).Forget();
		}

		[Obsolete("Use the DisconnectAsync method.")]
		public virtual Task Disconnect() => DisconnectAsync();

		public virtual async Task DisconnectAsync()
		{
			var session = _session;
			if (session != null)
				await session.CloseAsync().ConfigureAwait(false);
		}

		internal virtual void OnDisconnected()
		{
			Status = ConnectionStatus.Closed;
			BoundEvent.Reset();
			try
			{
				evDisconnected?.Invoke(this);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to handle evDisconnected");
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0 || !disposing)
				return;
			var session = _session;
			if (session != null)
			{
				session.Dispose();
				_lastMetrics = session.Metrics;
			}
			Status = ConnectionStatus.Closed;
			Log.Dispose(this);
		}
	}
}
