using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace SeldaLix
{
    /// <summary>
    /// The IAsyncResult of the Begin/End pairs: the Begin side completes it once with DoCallback
    /// (optionally with a result, after OnException recorded a fault) or DoCallbackWithException, which calls the user callback; the
    /// End side calls Operation.End, which returns the result or throws the exception.
    /// </summary>
    public class Operation : IAsyncResult
    {
        private readonly AsyncCallback _userCallback;
        private readonly object _lock = new object();
        private ManualResetEvent _waitHandle;
        private volatile bool _isCompleted;
        private object _result;
        private Exception _exception;

        public readonly string name;

        /// <summary>
        /// Set by the Begin side before DoCallback when it completes within the Begin call.
        /// </summary>
        public bool completedSynchronously;

        public Operation(AsyncCallback userCallback)
        {
            _userCallback = userCallback;
        }

        public Operation(AsyncCallback userCallback, string nameFormat, params object[] args)
            : this(userCallback)
        {
            name = string.Format(nameFormat, args);
        }

        public void DoCallback()
        {
            Complete(null, null);
        }

        public void DoCallback(object result)
        {
            Complete(result, null);
        }

        public void DoCallbackWithException(Exception exc)
        {
            Complete(null, exc);
        }

        /// <summary>
        /// Records the exception only; the caller then completes the operation with DoCallback, and End rethrows it.
        /// </summary>
        public void OnException(Exception exc)
        {
            _exception = exc;
        }

        public bool HasException { get { return _exception != null; } }

        private void Complete(object result, Exception exc)
        {
            lock (_lock)
            {
                _result = result;
                if (exc != null)
                    _exception = exc;
                _isCompleted = true;
                if (_waitHandle != null)
                    _waitHandle.Set();
            }
            if (_userCallback != null)
                _userCallback(this);
        }

        public static object End(IAsyncResult ar)
        {
            var op = (Operation)ar;
            if (op._exception != null)
                ExceptionDispatchInfo.Capture(op._exception).Throw();
            return op._result;
        }

        public void WriteTraceMessageToLog(string format, params object[] args)
        {
            if (Logs.LogLevel_flag_trace)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace, format, args);
        }

        public void WriteMessageToLog(string format, params object[] args)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, format, args);
        }

        public override string ToString()
        {
            return name ?? base.ToString();
        }

        public bool IsCompleted { get { return _isCompleted; } }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                lock (_lock)
                {
                    if (_waitHandle == null)
                        _waitHandle = new ManualResetEvent(_isCompleted);
                    return _waitHandle;
                }
            }
        }

        public object AsyncState { get { return null; } }

        public bool CompletedSynchronously { get { return completedSynchronously; } }
    }
}
