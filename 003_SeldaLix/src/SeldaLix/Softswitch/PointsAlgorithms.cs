using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldaLix.Softswitch.PointsAlgorithms
{
    /// <summary>
    /// Multi-step operations on media points, built from the points' own Begin/End operations.
    /// </summary>
    public static class Algorithms
    {
        /// <summary>
        /// Connect point1 to point2 with the direction (from point1's side), or disconnect them
        /// when the direction is None.
        /// </summary>
        public class ConnectionTask
        {
            public readonly Point Point1;
            public readonly Point Point2;
            public readonly MediaDirection Direction;

            public ConnectionTask(Point point1, Point point2, MediaDirection direction)
            {
                Point1 = point1;
                Point2 = point2;
                Direction = direction;
            }

            public override string ToString()
            {
                return string.Format("{0} -> {1}: {2}", Point1, Point2, Direction);
            }
        }

        public static IAsyncResult BeginExecuteConnectionTask(ConnectionTask task, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback, "connection task {0}", task);
            try
            {
                if (task.Direction == MediaDirection.None)
                {
                    if (!task.Point1.connectedPoints.ContainsKey(task.Point2))
                    {
                        op.completedSynchronously = true;
                        op.DoCallback();
                        return op;
                    }
                    task.Point1.BeginDestroyConnection(task.Point2, ar => CompleteStep(op, () => task.Point1.EndDestroyConnection(ar)));
                }
                else
                {
                    task.Point1.BeginCreateOrModifyConnection(task.Point2, task.Direction, ar => CompleteStep(op, () => task.Point1.EndCreateOrModifyConnection(ar)));
                }
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        public static void EndExecuteConnectionTask(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Destroys every connection of the point, one after another.
        /// </summary>
        public static IAsyncResult BeginDisconnectPoint(Point point, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback, "disconnecting point {0}", point);
            DisconnectNext(op, point, point.connectedPoints.Keys.ToList(), 0);
            return op;
        }

        static void DisconnectNext(Operation op, Point point, List<Point> peers, int index)
        {
            if (index >= peers.Count)
            {
                op.DoCallback();
                return;
            }
            BeginExecuteConnectionTask(new ConnectionTask(point, peers[index], MediaDirection.None), ar =>
            {
                try
                {
                    EndExecuteConnectionTask(ar);
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                    return;
                }
                DisconnectNext(op, point, peers, index + 1);
            });
        }

        public static void EndDisconnectPoint(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        static void CompleteStep(Operation op, Action end)
        {
            try
            {
                end();
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
                return;
            }
            op.DoCallback();
        }

        /// <summary>
        /// The recorders of a context: each records what the point that they are made on hears.
        /// </summary>
        public class RecordersOnSeparatePoint
        {
            private readonly Point _point;
            private readonly List<IDisposable> _recorders = new List<IDisposable>();

            internal RecordersOnSeparatePoint(Point point)
            {
                _point = point;
            }

            internal void Add(IDisposable recorder)
            {
                lock (_recorders)
                    _recorders.Add(recorder);
            }

            public IAsyncResult BeginStartNewRecorder(RecorderDescription description, AsyncCallback userCallback)
            {
                var op = new Operation(userCallback, "starting recorder {0}", description);
                _point.BeginCreateRecorder(description, ar =>
                {
                    try
                    {
                        Add(_point.EndCreateRecorder(ar));
                    }
                    catch (Exception exc)
                    {
                        op.DoCallbackWithException(exc);
                        return;
                    }
                    op.DoCallback();
                });
                return op;
            }

            public void EndStartNewRecorder(IAsyncResult ar)
            {
                Operation.End(ar);
            }

            public void StopAllRecorders()
            {
                List<IDisposable> recorders;
                lock (_recorders)
                {
                    recorders = new List<IDisposable>(_recorders);
                    _recorders.Clear();
                }
                foreach (var r in recorders)
                {
                    try
                    {
                        r.Dispose();
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, _point, "stopping recorder", true);
                    }
                }
            }
        }

        /// <summary>
        /// The first recorder of a context, made on the context's central point (that hears all
        /// members); EndCreateRecordersOnSeparatePoint returns the recorders, to which later
        /// recorders are added.
        /// </summary>
        public static IAsyncResult BeginCreateRecordersOnSeparatePoint(string sipCallId, SoftswitchKernel ssk, Point.ReferenceHolder referenceHolder, Point centralPoint,
            RecorderDescription recorderDescription, SipCall sipCall, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback, "creating recorders for {0}", sipCallId);
            var recorders = new RecordersOnSeparatePoint(centralPoint);
            try
            {
                centralPoint.BeginCreateRecorder(recorderDescription, ar =>
                {
                    try
                    {
                        recorders.Add(centralPoint.EndCreateRecorder(ar));
                    }
                    catch (Exception exc)
                    {
                        op.DoCallbackWithException(exc);
                        return;
                    }
                    op.DoCallback(recorders);
                });
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        public static RecordersOnSeparatePoint EndCreateRecordersOnSeparatePoint(IAsyncResult ar)
        {
            return (RecordersOnSeparatePoint)Operation.End(ar);
        }
    }
}
