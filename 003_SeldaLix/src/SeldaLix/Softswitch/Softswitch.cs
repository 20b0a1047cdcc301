using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SeldaLix.Softswitch
{
    public class PointConnectionInfo
    {
        public readonly Point peerPoint;
        public MediaDirection direction;

        public int? StreamIndex { get; set; }

        public PointConnectionInfo(Point peerPoint, MediaDirection direction)
        {
            this.peerPoint = peerPoint;
            this.direction = direction;
        }

        public override bool Equals(object obj)
        {
            return peerPoint.Equals(((PointConnectionInfo)obj).peerPoint);
        }

        public override int GetHashCode()
        {
            return peerPoint.GetHashCode();
        }
    }

    public abstract class Point
    {
        public readonly string name;
        public readonly Dictionary<Point, PointConnectionInfo> connectedPoints = new Dictionary<Point, PointConnectionInfo>();
        private long referenceCounter = 0;

        protected readonly static TimeSpan MinIdleMediaTimeToRaiseEvent = TimeSpan.FromSeconds(3);

        protected Point(string name, ReferenceHolder initialReferenceHolder)
        {
            if (initialReferenceHolder == null) throw new ArgumentNullException("initialReferenceHolder");
            this.name = name;
            initialReferenceHolder.AddRef(this);
        }

        public class ReferenceHolder
        {
            private readonly List<Point> references = new List<Point>();
            public string name;

            public ReferenceHolder(string name)
            {
                this.name = name;
            }

            public override string ToString()
            {
                return name;
            }

            private bool isDisposed;

            public bool IsDisposed
            {
                get { return isDisposed; }
            }

            public void AddRef(Point point)
            {
                if (references.Count > 1000) throw new Exception(string.Format("reference holder {0} has too many references", this));
                if (isDisposed) throw new ObjectDisposedException(name, "reference holder is disposed");

                references.Add(point);
                point.AddRef();
            }

            public void DisposeAndReleaseAll()
            {
                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> ReferenceHolder.ReleaseAll()");

                foreach (var point in references)
                {
                    point.Release();
                }

                references.Clear();
                isDisposed = true;
            }
        }

        public override string ToString()
        {
            return name;
        }

        public virtual bool IsOperable
        {
            get { return true; }
        }

        public abstract bool CanConnectWithMultiplePoints { get; }

        private void AddRef()
        {
            Interlocked.Increment(ref referenceCounter);
        }

        private void Release()
        {
            long r = Interlocked.Decrement(ref referenceCounter);
            if (r == 0)
            {
                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "releasing point {0}", GetType().Name);
                OnRelease();
            }
            else if (r < 0)
            {
                throw new InvalidOperationException("reference counter is less than zero");
            }
        }

        protected virtual void OnRelease()
        {
        }

        public virtual bool CanCreateConnection(Type peerPointType, MediaDirection mediaDirection)
        {
            return false;
        }

        public virtual void BeginCreateOrModifyConnection(Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
        {
            throw new InvalidOperationException();
        }

        public virtual void EndCreateOrModifyConnection(IAsyncResult ar)
        {
            throw new InvalidOperationException();
        }

        public virtual bool CanDestroyConnection(Point peerPoint)
        {
            return true;
        }

        public virtual IAsyncResult BeginDestroyConnection(Point peerPoint, AsyncCallback userCallback)
        {
            throw new InvalidOperationException();
        }

        public virtual void EndDestroyConnection(IAsyncResult ar)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Called by subclasses once a connection is in place. It first rejects a peer already in
        /// this map, a connection to the point itself, and a peer that already lists this point,
        /// all before either map changes, so a rejected call leaves both sides as they were. It
        /// then stores the given info here and a new info on the peer with the direction reversed
        /// by MediaDirectionProcedures.GetOppositeDirection.
        /// </summary>
        protected void OnConnectedPoint(PointConnectionInfo connection)
        {
            if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Point.OnConnectedPoint() peer point = {0}, this point {1}, direction = {2}", connection.peerPoint, this, connection.direction);

            if (connectedPoints.ContainsKey(connection.peerPoint))
            {
                throw new ArgumentException(string.Format("point {0} already has media connection with peer point {1}", this, connection.peerPoint), "peerPoint");
            }

            if (connection.peerPoint == this)
            {
                throw new ArgumentException(string.Format("point {0} cannot be connected with itself", this), "peerPoint");
            }

            if (connection.peerPoint.connectedPoints.ContainsKey(this))
            {
                throw new Exception(string.Format("peer point {0} already has media connection with point {1}", connection.peerPoint, this));
            }

            connectedPoints.Add(connection.peerPoint, connection);
            connection.peerPoint.connectedPoints.Add(this, new PointConnectionInfo(this, MediaDirectionProcedures.GetOppositeDirection(connection.direction)));

            DumpConnectedPoints();
            connection.peerPoint.DumpConnectedPoints();
        }

        protected void OnDisconnectedPoint(Point peerPoint)
        {
            if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Point.OnDisconnectedPoint() peer point = {0}, this point {1}", peerPoint, this);

            if (!connectedPoints.ContainsKey(peerPoint))
            {
                return;
            }

            // This point's entry and the peer's mirror entry are both removed.
            connectedPoints.Remove(peerPoint);
            peerPoint.connectedPoints.Remove(this);

            DumpConnectedPoints();
            peerPoint.DumpConnectedPoints();
        }

        private void DumpConnectedPoints()
        {
            if (Logs.LogLevel_flag_trace)
            {
                var sb = new StringBuilder("[");
                foreach (PointConnectionInfo conn in connectedPoints.Values)
                {
                    sb.AppendFormat("{0}:{1} ", conn.peerPoint, conn.direction);
                }
                sb.Append("]");
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace, "point {0} connected points: {1}", this, sb);
            }
        }

        public virtual IAsyncResult BeginCreatePlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler OperationCompletedEventHandler)
        {
            throw new InvalidOperationException();
        }

        public virtual IAsyncResult BeginCreatePlayerForPeerPoint(Point peerPoint, PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler OperationCompletedEventHandler)
        {
            throw new NotSupportedException();
        }

        public virtual IPlayer EndCreatePlayer(IAsyncResult ar)
        {
            throw new InvalidOperationException();
        }

        public virtual IAsyncResult BeginCreateTtsPlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler OperationCompletedEventHandler, Action<string> ttsNotificationsEventHandler)
        {
            throw new InvalidOperationException();
        }

        public virtual IPlayer EndCreateTtsPlayer(IAsyncResult ar)
        {
            throw new InvalidOperationException();
        }

        public virtual IAsyncResult BeginCreateRecorder(RecorderDescription description, AsyncCallback userCallback)
        {
            throw new InvalidOperationException();
        }

        public virtual IAsyncResult BeginCreateRecorderForPeerPoint(Point peerPoint, RecorderDescription description, AsyncCallback userCallback)
        {
            throw new NotSupportedException();
        }

        public virtual IDisposable EndCreateRecorder(IAsyncResult ar)
        {
            throw new InvalidOperationException();
        }

        public delegate void ReceivedRfc2833DtmfEventHandler(string digit);

        public event ReceivedRfc2833DtmfEventHandler ReceivedRfc2833Dtmf;

        public virtual void BeginSendRfc2833Dtmf(string digit)
        {
            throw new NotSupportedException();
        }

        protected void RaiseReceivedRfc2833Dtmf(string digit)
        {
            if (ReceivedRfc2833Dtmf != null)
            {
                ReceivedRfc2833Dtmf(digit);
            }
        }

        public event Action<Point, TimeSpan> IdleMediaEvent;

        protected void RaiseIdleMediaEvent(Point connectedPoint, TimeSpan idleMediaTime)
        {
            if (IdleMediaEvent != null)
            {
                try
                {
                    IdleMediaEvent(connectedPoint, idleMediaTime);
                }
                catch(Exception ex)
                {
                    Logs.OnException(ex, this, "handling idle media event", true);
                }
            }
        }

        internal void BeginSendRfc2833Dtmf(char digit)
        {
            throw new NotSupportedException();
        }
    }

    public class RecorderDescription
    {
        public readonly string FileName;

        public string Mode { get; set; }

        public string UploadToUrls { get; set; }

        public RecorderDescription(string fileName)
        {
            FileName = fileName;
        }

        public override string ToString()
        {
            return FileName;
        }
    }
}
