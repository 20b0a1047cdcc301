using System;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Creates the softswitch kernel for the CallXML engine and starts its SIP module (the engine);
    /// Dispose disposes the created kernel. Settings are already loaded (StaticObjects.Initialize)
    /// by the caller.
    /// </summary>
    public class SoftswitchKernelCreator : IDisposable
    {
        private SoftswitchKernel _ssk;

        /// <summary>
        /// Creates the kernel on the processor queue; the callback comes when the SIP module has
        /// started (EndCreate returns the kernel) or creation failed (EndCreate throws).
        /// </summary>
        public IAsyncResult BeginCreate(string[] settingsFileNames, string logNamePrefix, MainViewModel mainVM, AsyncCallback callback)
        {
            var op = new Operation(callback, "creating softswitch kernel");
            StaticObjects.Processor.Enqueue(() =>
            {
                try
                {
                    var ssk = new SoftswitchKernel(mainVM);
                    _ssk = ssk;
                    ssk.SipModule.BeginInitialize(() => op.DoCallback(ssk));
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        public SoftswitchKernel EndCreate(IAsyncResult ar)
        {
            return (SoftswitchKernel)Operation.End(ar);
        }

        /// <summary>
        /// Creates the kernel on this thread and starts its SIP module.
        /// </summary>
        public SoftswitchKernel CreateSync(string[] settingsFileNames, string logNamePrefix, MainViewModel mainVM)
        {
            _ssk = new SoftswitchKernel(mainVM);
            _ssk.SipModule.BeginInitialize(() => { });
            return _ssk;
        }

        public void Dispose()
        {
            if (_ssk != null)
            {
                _ssk.Dispose();
                _ssk = null;
            }
        }
    }
}
